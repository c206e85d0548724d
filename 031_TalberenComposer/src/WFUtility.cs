/*
 * Static helpers for workflow publishing: splitting quoted lists, reading namespace prefixes and
 * XPaths from XML, normalizing a workflow services URL, writing a cabinet directive file, and
 * patching a form manifest and web service mapping data. The methods share no state and need no
 * call order, except that HasValidateParameter uses LoadXmlNamespace to register the root
 * element's prefixes before its prefixed XPath query can resolve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using SVRemotable = ZenteVex.SVRemotable;

namespace Talberen.Composer
{
    public class WFUtility
    {
        #region SplitQuoted
        /// <summary>
        /// Splits theText into tokens that are either wrapped in the quote characters or runs of
        /// non-separator characters; separators inside quotes do not split.
        /// </summary>
        public static String[] SplitQuoted(String theText, String theSeparator, String theQuotes, bool includeQuotes)
        {
            ArrayList list = new ArrayList();

            // The first and last characters of theQuotes are the opening and closing quote, so a
            // single "\"" uses the same character for both and "[]" gives a bracket pair.
            String start = System.Text.RegularExpressions.Regex.Escape(theQuotes.Substring(0, 1));
            String end = System.Text.RegularExpressions.Regex.Escape(theQuotes.Substring(theQuotes.Length - 1, 1));
            // Group 1 is the quoted token with its quotes, group 2 its inner text, group 3 an
            // unquoted run. theSeparator goes into a character class as given, and the unquoted
            // branch keeps inner and trailing spaces, so with separator "," the text "a ,\"b,c\""
            // yields "a " and b,c.
            String pattern = @"\s*(" + start + @"([^" + end + @"]*)" + end + @"|([^" + theSeparator + @"]+))\s*";
            System.Text.RegularExpressions.MatchCollection matches = System.Text.RegularExpressions.Regex.Matches(theText, pattern);
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                String item = m.Groups[3].Value;
                // An empty group 3 means the quoted branch matched; an empty pair of quotes adds
                // an empty string.
                if (item == null || item.Length == 0)
                {
                    if (includeQuotes)
                    {
                        list.Add(m.Groups[1].Value);
                    }
                    else
                    {
                        list.Add(m.Groups[2].Value);
                    }
                }
                else
                {
                    list.Add(item);
                }
            }

            // ToArray with the String type builds a typed array, which the cast to String[] needs.
            return (String[])list.ToArray(Type.GetType("System.String"));
        }
        #endregion

        #region LoadXmlNamespace
        public static XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            XmlNamespaceManager xmlns = new XmlNamespaceManager(xmlDoc.NameTable);
            foreach (XmlAttribute attr in xmlDoc.DocumentElement.Attributes)
            {
                // Only prefixed declarations on the root element are registered; a default xmlns
                // has no colon and is skipped.
                if (attr.Name.IndexOf("xmlns:").Equals(0))
                {
                    // Six characters strip "xmlns:", so xmlns:s="..." registers prefix "s".
                    String prefix = attr.Name.Substring(6);
                    xmlns.AddNamespace(prefix, attr.Value);
                }
            }
            return xmlns;
        }
        #endregion

        #region MakeManifestFile
        /// <summary>
        /// Writes a MakeCab directive file named options.ddf into the options directory, replacing
        /// any existing one, and returns its path.
        /// </summary>
        public static string MakeDDFFile(string theOptionsDirectory, string theFileDirectory, string theCabFileName)
        {
            string optionsDirectory = theOptionsDirectory;
            string ddfFile = optionsDirectory + @"\options.ddf";
            if (File.Exists(ddfFile))
            {
                File.Delete(ddfFile);
            }
            StreamWriter stream = File.CreateText(ddfFile);
            stream.WriteLine(".OPTION EXPLICIT ");
            stream.WriteLine(".Set CabinetNameTemplate=" + theCabFileName);
            stream.WriteLine(".Set DiskDirectoryTemplate=" + optionsDirectory);
            stream.WriteLine(".Set CompressionType=MSZIP");
            stream.WriteLine(".Set Compress=ON");
            stream.WriteLine(".Set Cabinet=ON");
            DirectoryInfo fileDirectory = new DirectoryInfo(theFileDirectory);
            // Only files directly in theFileDirectory are listed; subdirectories are not searched.
            // Each path is quoted so names with spaces stay one entry.
            FileInfo[] fileList = fileDirectory.GetFiles("*.*");
            foreach (FileInfo file in fileList)
            {
                stream.WriteLine("\"" + file.FullName + "\"");
            }
            stream.Close();
            return ddfFile;
        }
        #endregion

        #region GetString
        public static String GetString(XmlNode theNode, Boolean theIndent)
        {
            StringWriter swr = new StringWriter();
            XmlTextWriter xWriter = new XmlTextWriter(swr);
            if (theIndent == true)
            {
                xWriter.Formatting = Formatting.Indented;
            }
            else
            {
                xWriter.Formatting = Formatting.None;
            }
            theNode.WriteTo(xWriter);
            // Flush pushes buffered output into the StringWriter before it is read.
            xWriter.Flush();
            return swr.ToString();
        }
        #endregion

        #region GetXPath
        /// <summary>
        /// Counts preceding siblings with the same name, so the first element of a name returns 0
        /// and the third returns 2.
        /// </summary>
        private static Int32 GetIndexCount(XmlNode theNode)
        {
            Int32 count = 0;
            String name = theNode.Name;
            XmlNode cNode = theNode.PreviousSibling;
            while (cNode != null)
            {
                if (cNode.Name == name)
                {
                    count++;
                }
                cNode = cNode.PreviousSibling;
            }
            return count;
        }
        /// <summary>
        /// Builds an absolute path by recursing up to the element whose parent is the document,
        /// which yields "/Name".
        /// </summary>
        public static String GetXPath(XmlNode theNode, Boolean useIndexes)
        {
            String rXPath = "";
            Boolean indexed = false;
            if (theNode.ParentNode == null || theNode.ParentNode.Name == null || (theNode.ParentNode == theNode.OwnerDocument))
            {
                rXPath = "/" + theNode.Name + ((rXPath != null && rXPath.Length > 0) ? ("/" + rXPath) : "");
            }
            else
            {
                if (useIndexes)
                {
                    Int32 indexCount = GetIndexCount(theNode);
                    if (indexCount > 0)
                    {
                        // XPath positions are 1-based, so the third Item under /Root/List becomes
                        // "/Root/List/Item[3]"; the first of a name gets no predicate.
                        rXPath = GetXPath(theNode.ParentNode, useIndexes) + "/" + theNode.Name + "[" + (indexCount + 1) + "]"
                            + ((rXPath != null && rXPath.Length > 0) ? ("/" + rXPath) : "");
                        indexed = true;
                    }
                }
                if (!indexed)
                {
                    rXPath = GetXPath(theNode.ParentNode, useIndexes) + "/" + theNode.Name + ((rXPath != null && rXPath.Length > 0) ? ("/" + rXPath) : "");
                }
            }
            return rXPath;
        }
        #endregion

        #region ServicesUrl
        /// <summary>
        /// Turns a site or page address into the address of that site's WFServices.asmx endpoint.
        /// </summary>
        public static String ServicesUrl(String source)
        {
            source = source.ToLower();
            source = source.Replace("\\", "/");

            // Each pass cuts at ".aspx" and then trims back to the last slash. Example:
            // "Server\Sites\Page.aspx" becomes "server/sites/page.aspx", then "server/sites/".
            while (!source.IndexOf(".aspx").Equals(-1))
            {
                source = source.Substring(0, source.IndexOf(".aspx"));
                while (!source.EndsWith("/") && source.Length > 0)
                {
                    source = source.Substring(0, source.Length - 1);
                }
            }

            StringBuilder sb = new StringBuilder(source);

            const String WFSERVICES = "/_vti_bin/WFServices.asmx";
            // The check uses the lower-cased source, so an upper-case scheme is still recognized.
            if (!source.StartsWith("http://") && !source.StartsWith("https://"))
            {
                sb.Insert(0, "http://");
            }

            if (!source.EndsWith(WFSERVICES, StringComparison.OrdinalIgnoreCase))
            {
                if (source.EndsWith("/"))
                {
                    sb.Remove(sb.Length - 1, 1);
                }
                sb.Append(WFSERVICES);
            }

            return (sb.ToString());
        }
        #endregion

        #region publishURL
        public static void UpdateManifestPubishURL(string strPath)
        {
            //This solution is hack; but need some time to refactor the publish and package logic
            //Publish copy form and also copy the webservice URI in manifest.xsf
            //This time, during packaging it copies webservice URI with app name (*.composerplugin). but publish doesnt change the webservice URI

            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                // The raw text is kept so the replacement preserves the file's own formatting
                // instead of reserializing the parsed document.
                StreamReader stmReader = new StreamReader(strPath);
                string content = stmReader.ReadToEnd();
                stmReader.Close();
                xmldoc.Load(strPath);
                XmlNamespaceManager xmlns = new XmlNamespaceManager(xmldoc.NameTable);
                xmlns.AddNamespace("xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
                // The xDocumentClass element lies in the InfoPath solution definition namespace
                // registered above.
                XmlNode infoManifest_ = xmldoc.SelectSingleNode("//xsf:xDocumentClass", xmlns);
                String publishURL_ = infoManifest_.Attributes["publishUrl"].Value;
                // Every occurrence of the old publishUrl value in the text is replaced with the
                // manifest's own path.
                content = content.Replace(publishURL_, strPath);

                File.WriteAllText(strPath, content);
                // A missing element or attribute throws before the write; the catch discards the
                // exception and the file is left as it was.
                return;
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region HasValidateParameterWSDL
        public static bool HasValidateParameter(XmlDocument pobjWSDL)
        {
            bool blnResult = false;
            XmlNamespaceManager nmsManager = LoadXmlNamespace(pobjWSDL);
            // The prefix "s" must be declared on the WSDL root, otherwise the query throws for an
            // undefined prefix. Only the exact spellings validate and Validate match.
            XmlNode objResult = pobjWSDL.SelectSingleNode("//s:element/s:complexType/s:sequence/s:element[@name='validate' or @name='Validate']", nmsManager);
            if (objResult != null)
            {
                blnResult = true;
            }
            return blnResult;
        }
        #endregion

        #region ModifyValidateDataType
        public static void ModifyValidateDataType(SVRemotable.TalberenWebServiceData pobjWebserviceData)
        {
            SVRemotable.TalberenMappingDataCollection objInpuMappingItems = pobjWebserviceData.InputMappingItems;
            foreach (SVRemotable.TalberenMappingData objData in objInpuMappingItems)
            {
                // The field name is compared ignoring case; only the first match is marked, since
                // the loop breaks after it.
                if (objData.WebServiceField.Equals("validate", StringComparison.CurrentCultureIgnoreCase))
                {
                    objData.DataType = "validate";
                    break;
                }
            }
        }
        #endregion
    }
}

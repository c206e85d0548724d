namespace Talberen.Composer
{
    using System;
    using System.Collections;
    using System.Linq;
    using System.IO;
    using System.Text;
    using System.Xml.Serialization;
    using System.Xml;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Security;

    /// <summary>
    /// Class Utils, contains methods to format string.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlSerializer writes the writer's encoding
        /// into the XML declaration. Overriding it makes the declaration say utf-8, although the
        /// result is still a .NET string.
        /// </summary>
        public sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
        }

        public static String getDocumentRoot()
        {
            // A missing documentRoot setting falls back to c:\temp, so this never returns null.
            String lResult = System.Web.Configuration.WebConfigurationManager.AppSettings["documentRoot"];
            if (lResult == null)
            {
                lResult = "c:\\temp";
            }
            return lResult;
        }

        public static String getImagesDirectory(String key)
        {
            String lResult = getDocumentRoot();
            // The root must already exist; only the key subdirectory is created, and
            // CreateDirectory does nothing when it already exists.
            if (lResult == null || !Directory.Exists(lResult))
            {
                throw new Exception("Cannot get documentRoot directory! Check web.config file.");
            }
            String lImageDirectory = System.IO.Path.Combine(lResult, key);
            System.IO.Directory.CreateDirectory(lImageDirectory);
            return lImageDirectory;
        }

        public static String escapeSingleQuote(String s)
        {
            // Doubles single quotes for quoted literals, so "it's" becomes "it''s". Throws on
            // null.
            return s.Replace("'", "''");
        }

        public static String safeJSONString(String s)
        {
            return s.Replace("\\\"", "\\\\\"").Replace("'", "\\\\\"");
        }

        /// <summary>
        /// Escapes the Namespace.
        /// </summary>
        public static String escapeNS(String s)
        {
            // The [0] index is added only when no indexed Repeating_Content occurs anywhere in the
            // input, and then every occurrence gets it. "my:Repeating_Content/my:Field" becomes
            // "my_Repeating_Content[0].my_Field".
            if (s.IndexOf("Repeating_Content[") == -1)
            {
                s = s.Replace("Repeating_Content", "Repeating_Content[0]");
            }
            return s.Replace(':', '_').Replace('/', '.');
        }

        /// <summary>
        /// Escape the input string so it can be pass as XML string attributes/CDATA 
        /// </summary>
        /// <param name="unescaped"></param>
        /// <returns></returns>
        public static string XmlEscape(string unescaped)
        {
            return SecurityElement.Escape(unescaped);
        }
        
        /// <summary>
        /// Escapes the input string so it can be used as XML Node name
        /// </summary>
        /// <param name="unsafeName"></param>
        /// <returns></returns>
        public static string SafeXmlNodeName(string unsafeName)
        {
            // Each character that is not a letter or digit becomes one underscore, so the length
            // is kept: "Order Date-1" gives "Order_Date_1". Non-ASCII letters and digits are kept
            // too.
            string safeName = "";
            foreach (char c in unsafeName) {
                if (!Char.IsLetterOrDigit(c)) {
                    safeName += "_";
                } else {
                    safeName += c;
                }
            }
            return safeName;
        }
        /// <summary>
        /// Converts the Data type.
        /// </summary>
        public static string convertDataType(string s)
        {
            // The comparison is exact and case-sensitive; any other value, including null, maps to
            // xsd:string.
            if (s == "date")
            {
                return ("xsd:date");
            }
            else if (s == "long")
            {
                return ("xsd:integer");
            }
            else if (s == "double")
            {
                return ("xsd:double");
            }
            else
            {
                return ("xsd:string");
            }
        }

        /// <summary>
        /// Gets the Max Length value
        /// </summary>
        public static string getMaxLengthValue(string s)
        {
            // Any value other than "text" or "longtext" gets a maximum length of 20.
            if (s == "text")
            {
                return ("255");
            }
            else if (s == "longtext")
            {
                return ("4096");
            }
            else
            {
                return ("20");
            }
        }


        /// <summary>
        /// Searches and replaces any keys in the generator files.
        /// </summary>
        /// <param name="theOriginal">The original source contianing the keys to replace.</param>
        /// <param name="theReplacements">The hash table of keys and their replacement values.</param>
        /// <returns></returns>
        public static string ReplaceKeys(string theOriginal, Hashtable theReplacements)
        {
            string updated = theOriginal;
            foreach (string key in theReplacements.Keys)
            {
                // Placeholders have the form {{key}}. Keys must be strings and values strings or
                // null, or the casts throw. A null value removes the placeholder. Hashtable order
                // is unspecified, so a {{key}} inside a replacement value may or may not be
                // expanded.
                updated = updated.Replace("{{" + key + "}}", (string)theReplacements[key]);
            }

            return updated;
        }

        public static string Serialize(Type theType, Object o)
        {
            XmlSerializer xSer = new XmlSerializer(theType);
            Utf8StringWriter serWriter = new Utf8StringWriter();
            xSer.Serialize(serWriter, o);
            // ToString still returns the written text after Close.
            serWriter.Close();
            return serWriter.ToString();
        }

        public static Object Deserialize(Type theType, string theXml)
        {
            Object o = null;
            // Null or empty input yields null instead of an exception.
            if (theXml != null && theXml.Length > 0)
            {
                StringReader serReader = new StringReader(theXml);
                XmlSerializer xSer = new XmlSerializer(theType);
                o = xSer.Deserialize(serReader);
            }
            return o;
        }

        public static string GetTemporaryDirectory()
        {
            // Random name under the user temp path; the caller owns deleting the directory.
            string tempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(tempDirectory);
            return tempDirectory;
        }

        public static string fixXMLContent(string xml)
        {
            XmlDocument d = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            d.XmlResolver = null;
            d.LoadXml(xml);
            XmlNodeList nodes = d.SelectNodes("/SolutionModel/HomeNet/Node/Activity[@Type='Notification']");
            if (nodes != null) {
                foreach (XmlNode node in nodes) {
                    XmlAttribute att = ((XmlElement)node).GetAttributeNode("Message");
                    // Raw newlines in an attribute value become spaces when the XML is parsed
                    // again. The replacement text is stored literally, so OuterXml writes its
                    // ampersand as &amp;.
                    if (att != null && att.Value.IndexOf('\n') >= 0) {
                        att.Value = att.Value.Replace("\n", "&#10;");
                    }
                }
            }
            return d.OuterXml;
        }



        public static string getXPathName(string xpath)
        {
            string[] splitXpath = xpath.Split('/');
            // "/a/b/c" gives "c". A path without '/' is returned whole, and a trailing '/' gives
            // an empty string.
            return splitXpath.Last();
        }

        public static byte[] getImageBytesFromDataURL(string imgStringURL, Size size)
        {
            // Expects exactly one ';' and, after it, exactly one ','. "data:image/png;base64,AAAA"
            // splits into "data:image/png" and "base64,AAAA". Media type parameters such as a
            // charset add another ';', so such a URL is rejected.
            string[] splitDataString  = imgStringURL.Split(';'); //data:image/png;base64,iVBORw0KG
            if (splitDataString.Length == 2)
            {
                string[] data = splitDataString[0].Split(':');
                if (data.Length == 2 && data[0].Equals("data"))
                {
                    string[] binaryEncode = splitDataString[1].Split(',');
                    if (binaryEncode.Length == 2)
                    {
                        if (binaryEncode[0].Equals("base64", StringComparison.OrdinalIgnoreCase))
                        {
                            //converts base64 to an byte[] array
                            Byte[] imgBytes = Convert.FromBase64String(binaryEncode[1]);
                            // If either dimension is zero or negative, as with Size.Empty, the
                            // decoded bytes come back in their original format. Otherwise they are
                            // cropped from the top-left corner and re-encoded as PNG.
                            if (size.Width > 0 && size.Height > 0)
                            {
                                imgBytes = cropImage(imgBytes, size);
                            }

                            return imgBytes;
                        }
                        else
                        {
                            throw new Exception("unknown binary encoding format: " + binaryEncode[0]);
                        }
                    }
                }
            }

            throw new Exception("Invalid imgStringURL: " + imgStringURL);
        }

        public static byte[] cropImage(byte[] origBytes, Size cropSize)
        {
            //gets the original bitmap
            System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(typeof(Bitmap));
            Bitmap origBit = (Bitmap)tc.ConvertFrom(origBytes);

            //make sure crop rectangle is smaller than original, otherwise Bitmap.Clone will throw: Parameter is not valid
            cropSize.Width = Math.Min(cropSize.Width, origBit.Width);
            cropSize.Height = Math.Min(cropSize.Height, origBit.Height);

            //rectangle of original bitmap to crop
            Rectangle myCropRectangle = new Rectangle(0, 0, cropSize.Width, cropSize.Height);

            //cuts the specified rectangle from original bitmap
            Bitmap myBitMap = origBit.Clone(myCropRectangle, origBit.PixelFormat);

            Byte[] StringBytes = new Byte[0];

            using (MemoryStream stream = new MemoryStream()) {
                myBitMap.Save(stream, ImageFormat.Png);
                // MemoryStream.ToArray still returns the contents after Close.
                stream.Close();
                StringBytes = stream.ToArray();
            }

            return StringBytes;
        }

        /// <summary>
        /// parses SAP Server string value and return the value which starts with "APP:" and ends with "-" or complete value
        /// </summary>
        /// <param name="sapServerValue"></param>
        /// <returns>parsed SAP server string</returns>
        public static string parseSAPServer(string sapServerValue)
        {
            // Takes the text between the first ':' and the first '-', trimmed and lower-cased, so
            // "APP: Server01 - 100" gives "server01". Without ':' the text starts at index 0.
            // Without '-', or with '-' before ':', the length is negative and Substring throws
            // ArgumentOutOfRangeException.
            return sapServerValue.Substring(sapServerValue.IndexOf(':') + 1, sapServerValue.IndexOf("-") - sapServerValue.IndexOf(':') - 1).Trim().ToLower();
        }

        /// <summary>
        /// parses SAP server string value and return the string which starts with "-" and ends with end of the string
        /// </summary>
        /// <param name="sapServerValue"></param>
        /// <returns>parsed SAP server string</returns>
        public static string parseSAPClient(string sapServerValue)
        {
            // Takes everything after the first '-', trimmed and lower-cased, so "APP: Server01 -
            // 100" gives "100". Without '-' the start index is 0 and the whole string comes back,
            // trimmed and lower-cased.
            return sapServerValue.Substring(sapServerValue.IndexOf('-') + 1, sapServerValue.Length - sapServerValue.IndexOf('-') - 1).Trim().ToLower();
        }
    }
    }

/*
 * Rewrites the rule list of one XML file. The first node matched by the XPath in Element loses its
 * deny and allow children, gains a single allow child whose attribute named Key holds Value, and
 * the file is saved back to Path. Path, Element, Key and Value must be set, through the
 * constructor or setters, before Install runs. Uninstall does nothing, so the change stays after
 * uninstalling.
 */
using System;
using System.IO;
using System.Xml;

namespace ZenteVex.Tools
{


    public class InstallationWebConfigEntryForAdmin : IInstallationStep
    {
        private string element;
        private string key;
        private string valuee;
        private string path;

        public string Element
        {
            get { return element; } set { element = value; }
        }

        public string Key
        {
            get { return key; } set { key = value; }
        }

        public string Value
        {
            get { return valuee; } set { valuee = value; }
        }

        public string Path
        {
            get { return path; } set { path = value; }
        }

        public InstallationWebConfigEntryForAdmin()
        {
        }

        public InstallationWebConfigEntryForAdmin(String path, String element, String key, String value)
        {
            this.Path = path;
            this.Element = element;
            this.Key = key;
            this.Value = value;
        }

        public void Install(TextWriter theLog)
        {
            XmlDocument theNewConfig = new System.Xml.XmlDocument();

            if (File.Exists(Path))
            {
                theNewConfig.Load(Path);

                // Element is used as an XPath prefix, so with Element a/b the query is a/b/deny
                // and only direct deny children of matching nodes are removed.
                XmlNodeList theOldAllowNodes = theNewConfig.SelectNodes(Element + "/deny");
                if (theOldAllowNodes != null)
                {
                    foreach (XmlNode theNode in theOldAllowNodes)
                    {
                        XmlNode theParent = theNode.ParentNode;
                        theParent.RemoveChild(theNode);
                    }
                }                
                XmlNodeList theOldDenyNodes = theNewConfig.SelectNodes(Element + "/allow");
                if (theOldDenyNodes != null)
                {
                    foreach (XmlNode theNode in theOldDenyNodes)
                    {
                        XmlNode theParent = theNode.ParentNode;
                        theParent.RemoveChild(theNode);
                    }
                }
                // insert single nodes
                XmlNode theNewNode = theNewConfig.SelectSingleNode(Element);
                if (theNewNode != null)
                {
                    // Example: Key users and Value X add <allow users="X" /> under the first node
                    // matching Element.
                    XmlElement theNewWebConfigPipedRuleElement = theNewConfig.CreateElement("allow");
                    theNewWebConfigPipedRuleElement.SetAttribute(Key, Value);
                    theNewNode.AppendChild(theNewWebConfigPipedRuleElement);
                    theNewConfig.Save(Path);
                }
                else
                {
                    // The removals so far happened only in memory, and Save runs only on the
                    // success branch, so a missing element leaves the file unchanged.
                    throw new Exception("Exception : " + Element + " not found.");
                }
            }
            else
            {
                throw new Exception("Exception : File '" + Path + "' does not exists.");
            }
        }

        public void Uninstall(TextWriter theLog)
        {
        }
    }
}

/*
 * Binds a deployment variant to one attribute of one node in the form manifest XML, located by an
 * XPath and an attribute name. SetValue loads the temporary or main manifest, resolves the XPath
 * with the namespaces SolutionUtility registers, overwrites the attribute and writes the whole
 * file back. Nothing is written when the node is not found. The signature hashes source, name,
 * path and attribute, so changing any of them makes DeploymentProfile treat the variant as new.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace Talberen.Solution
{
    public class DeploymentVariantExecutorFormDataConnectionImpl : DeploymentVariantExecutor
    {
        private string path;
        private string attribute;
        private string name;

        public DeploymentVariantExecutorFormDataConnectionImpl()
        {
        }

        public DeploymentVariantExecutorFormDataConnectionImpl(
                string thePath,
                string theAttribute,
            string theName,
                string theSummary,
                string theDetail,
                string theDefaultValue,
                string AdditionalSourceInfo) :

            base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Data.ToString())
        {
            path = thePath;
            attribute = theAttribute;
            name = theName;
        }

        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
            }
        }

        public string Attribute
        {
            get
            {
                return attribute;
            }
            set
            {
                attribute = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        internal override void SetValue(SolutionModel theSolutionModel, string theValue)
        {
            SetValue(theSolutionModel, theValue, true);
        }
        /// <summary>
        /// isTemp true edits the temporary form manifest and false edits the main one. Each call
        /// reloads and rewrites the whole file.
        /// </summary>
        internal override void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp)
        {
            string licPath = string.Empty;
            if (isTemp)
                licPath = theSolutionModel.GetTempFormManifestPath().FullName;
            else
                licPath = theSolutionModel.GetManifestPath().FullName;

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.Load(licPath);

            XmlNamespaceManager ns = SolutionUtility.LoadXmlNamespace(XmlDoc);
            // The XPath is evaluated with the namespace manager so prefixed steps in path can
            // resolve.
            XmlNode theNode = XmlDoc.SelectSingleNode(path, ns);
            if (theNode != null)
            {
                // Only the first space-separated token names the XML attribute; for example,
                // "value text" targets "value". That attribute must exist on the node, or the
                // indexer returns null and the assignment throws.
                string key = attribute.Split(' ')[0];
                theNode.Attributes[key].Value = theValue;
                string data = SolutionUtility.GetString(XmlDoc, false);
                File.WriteAllText(licPath, data);
            }
        }
        public override string GetSignature()
        {
            // The concatenation order is part of the key, so reordering it would orphan every
            // stored profile entry for this kind of variant.
            return SolutionUtility.GetHexSignature(this.GetSource().ToString() + this.name + this.path + this.attribute);
        }
    }
}

/*
 * Binds a deployment variant to one key inside a workflow participant's RoleResolutionArguments
 * attribute, which holds quoted key=value pairs. The participant scanner creates these with the
 * node's XPath, the participant name and the key. SetValue loads the workflow XML, rewrites only
 * that key's value through ReplaceValueForKey and saves the file, skipping the save when the key
 * is absent. Its source is Swimlane, the same as the swimlane executor's, and its signature
 * combines source, path, name and key.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace Talberen.Solution
{
    public class DeploymentVariantExecutorWorkflowParticipantImpl : DeploymentVariantExecutor
    {
        private string path;
        private string name;
        private string key;

        public DeploymentVariantExecutorWorkflowParticipantImpl()
        {
        }

        public DeploymentVariantExecutorWorkflowParticipantImpl(string thePath,
                                                                string theName,
                                                                string theKey,
                                                                string theSummary,
                                                                string theDetail,
                                                                string theDefaultValue,
                                                                string AdditionalSourceInfo) :

            base(theSummary, theDetail, theDefaultValue, DeploymentVariantSource.Swimlane.ToString())
        {
            path = thePath;
            name = theName;
            key = theKey;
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

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// Splits the text on double quotes so each key=value pair becomes its own piece, takes the
        /// first piece starting with key=, and replaces that text everywhere with key=value. For
        /// key Site, "Site=a","List=b" gives the piece Site=a and the result "Site=x","List=b" for
        /// value x. A null input or null key returns the input unchanged.
        /// </summary>
        private string ReplaceValueForKey(string original, string value)
        {
            if (original != null && key != null)
            {
                string resultValue = "";
                original.Replace("\",\"", "\"");
                string[] resultSet = Regex.Split(original, "\"");
                if (resultSet.Length > 0)
                {
                    for (int i = 0; i < resultSet.Length; i++)
                    {
                        string line = resultSet[i];
                        if (line.StartsWith(key + "="))
                        {
                            resultValue = line;
                            break;
                        }
                    }
                }

                // String.Replace changes every occurrence of the matched text, not only the first
                // one.
                original = original.Replace(resultValue, key + "=" + value);
            }
            return original;
        }
        internal override void SetValue(SolutionModel theSolutionModel, string theValue)
        {
            SetValue(theSolutionModel, theValue, true);
        }
        /// <summary>
        /// isTemp true edits the temporary workflow file and false the main one. The file is
        /// rewritten only when the key occurs in the arguments.
        /// </summary>
        internal override void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp)
        {
            string licPath = string.Empty;
            if (isTemp)
                licPath = theSolutionModel.GetTempWorkflowPath().FullName;
            else
                licPath = theSolutionModel.GetWorkflowPath().FullName;

            XmlDocument XmlDoc = new XmlDocument();
            XmlDoc.Load(licPath);

            XmlNode theNode = XmlDoc.SelectSingleNode(path);

            if (theNode != null)
            {
                bool isSaved = false;
                // The node must carry RoleResolutionArguments, since its Value is read without a
                // null check.
                string ruleArguments = theNode.Attributes["RoleResolutionArguments"].Value;
                if (ruleArguments.IndexOf(key + "=") > -1)
                {
                    isSaved = true;
                    // Turns literal &quot; sequences into quote characters so ReplaceValueForKey
                    // can split the pairs on them.
                    ruleArguments = ruleArguments.Replace("&quot;", "\"");
                    ruleArguments = ReplaceValueForKey(ruleArguments, theValue);
                }

                if (isSaved)
                {
                    theNode.Attributes["RoleResolutionArguments"].Value = ruleArguments;
                    string data = SolutionUtility.GetString(XmlDoc, true);
                    File.WriteAllText(licPath, data);
                }
            }
        }
        /// <summary>
        /// The key is part of the signature, so each key of the same participant gets its own
        /// stored entry.
        /// </summary>
        public override string GetSignature()
        {
            return SolutionUtility.GetHexSignature(this.GetSource().ToString() + this.path + this.name + this.key);
        }
    }
}

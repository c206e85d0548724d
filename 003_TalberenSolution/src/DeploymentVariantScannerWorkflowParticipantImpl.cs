/*
 * Turns the configured participant resolver list into participant variants. The constructor string
 * holds one resolver per line; each line's first '|' field is a RoleResolution value and its last
 * field is a comma-separated key list. Scan finds workflow Participant nodes with that
 * RoleResolution and splits their RoleResolutionArguments into key=value pairs. It adds a
 * participant executor variant for each pair whose key is listed, with the pair's value as
 * default.
 */
using System;
using System.Collections;
using System.Xml;

namespace Talberen.Solution
{
    public class DeploymentVariantScannerWorkflowParticipantImpl : IDeploymentVariantScanner
    {
        private string _participantResolverVariants;

        public DeploymentVariantScannerWorkflowParticipantImpl(string theParticipantResolverVariants)
        {
            _participantResolverVariants = theParticipantResolverVariants;
        }

        public void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer)
        {
            // With no configuration, nothing is added and the workflow file is not even loaded.
            if (string.IsNullOrEmpty(_participantResolverVariants))
            {
                return;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(theSolutionModel.GetWorkflowPath().FullName);

            // Dropping trailing whitespace avoids an empty final resolver from a trailing newline.
            string tempResolver = _participantResolverVariants.TrimEnd();

            foreach (string theResolver in tempResolver.Split('\n'))
            {
                // '\r' is trimmed so CRLF line endings split the same as LF.
                string[] resolver = theResolver.TrimEnd('\r').Split('|');

                string roleResolution = resolver[0];

                // The last field holds the keys: "Site|Url,List" gives roleResolution "Site" and
                // keys Url and List. A line without '|' uses its only field for both.
                string[] participantKeys = resolver[resolver.Length -1].Split(new char[] { ',' });

                string scanRule = "@RoleResolution='" + roleResolution + "'";
                string scanQuery = "/HomeNet/Process/Participant[(" + scanRule + ")]";

                XmlNodeList candidates = xmlDoc.SelectNodes(scanQuery);

                foreach (XmlNode candidate in candidates)
                {
                    // The node must carry RoleResolutionArguments, since its Value is read without
                    // a null check.
                    string ruleValue = candidate.Attributes["RoleResolutionArguments"].Value;

                    // Quotes are stripped before splitting so that keys compare without
                    // surrounding quote marks.
                    ruleValue = ruleValue.Replace("&quot;", "");
                    ruleValue = ruleValue.Replace("\"", "");
                    string[] headerNodes = ruleValue.Split(new char[] { ',' });
                    foreach (string hdrNode in headerNodes)
                    {
                        string[] hdrKeyValue = hdrNode.Split(new char[] { '=' });
                        string hdrKey = hdrKeyValue[0];
                        foreach (string key in participantKeys)
                        {
                            // A key listed twice in the configuration adds the same variant twice.
                            if (key == hdrKey)
                            {
                                // The value is everything after the first '=', so Url=a=b gives
                                // "a=b".
                                string hdrValue = hdrNode.Substring(hdrNode.IndexOf("=") + 1);
                                string xPath = SolutionUtility.GetXPath(candidate, true);
                                string name = candidate.Attributes["Name"].Value;
                                DeploymentVariant theVariant = new DeploymentVariantExecutorWorkflowParticipantImpl(xPath, name, hdrKey,
                                    string.Format(Talberen.Solution.Properties.Resources.ParticipantSiteSummary, hdrKey, roleResolution, name),
                                    string.Format(Talberen.Solution.Properties.Resources.ParticipantSiteDetail, roleResolution),
                                    hdrValue, " " + name);
                                theVariantContainer.Add(theVariant);
                            }
                        }
                    }
                }

            }

        }
    }
}

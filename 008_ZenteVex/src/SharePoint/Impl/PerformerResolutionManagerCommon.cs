/*
 * Expands placeholder tokens in an argument string for a SharePoint web and list item.
 * ProcessArgumentSubstitutions first swaps current-user and site tokens by plain string
 * replacement, then stores the escaping flags, the XML and the site, web, list and item IDs in
 * fields. Two regex passes follow: bracketed XPath tokens are filled from the XML by
 * ReplaceXmlValue, and other bracketed tokens are filled from an item column by
 * ReplaceSharePointColumnValue. Both callbacks read only those fields, so they must be set before
 * the passes run; two calls running at once on one instance would share them.
 */
using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using ZenteVex.SVCore;
using ZenteVex.Form;
using ZenteVex.Model;

namespace ZenteVex.SharePoint.Impl
{
    public class PerformerResolutionManagerCommon
    {
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public PerformerResolutionManagerCommon()
        {
        }

        /// <summary>
        /// Per-call state read by the regex callbacks. siteGuid and webGuid change only when a web
        /// is passed, and listGuid and itemId only when a reference ID is passed; otherwise they
        /// keep earlier values.
        /// </summary>
        private Guid siteGuid;
        private Guid webGuid;
        private Guid listGuid;
        private int itemId;
        private String xml;
        private bool sqlEscape;
        private bool xmlEscape;
        private bool useAtSign;

        /// <summary>
        /// The pattern's leading .? captures the character before the bracket, and this method puts
        /// it back in front of its result; a match starting with the bracket itself, as at the
        /// start of the string, has none. With useAtSign set, only a token after @ is filled and
        /// the @ is dropped, and any other token returns as [path]. Example: "x @[/a/b]" gives "x "
        /// plus the value, while "x [/a/b]" is unchanged.
        /// </summary>
        private string ReplaceXmlValue(Match m)
        {
            string theXmlXPath = m.Groups[1].ToString();
            string theDelimiter = "";

            bool theValue = true;
            if (useAtSign)
            {
                if (m.Groups[0].ToString().Substring(0,1) != "@")
                {
                    theValue = false;
                    if (m.Groups[0].ToString().Substring(0, 1) != "[")
                    {
                        theDelimiter = m.Groups[0].ToString().Substring(0, 1);
                    }
                }
            }
            else
            {
                if (m.Groups[0].ToString().Substring(0, 1) != "[")
                {
                    theDelimiter = m.Groups[0].ToString().Substring(0, 1);
                }
            }

            string replacement = "";
            if (theValue)
            {
                try
                {
                    StringWriter valueWriter = new StringWriter();
                    // Set after the first node, so a comma goes before each later node: nodes with
                    // text A and B give "A,B", and no nodes give an empty string.
                    bool firstValue = false;

                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    // The XML is parsed again for every token matched, with no XmlResolver, so
                    // external resources are not resolved.
                    xmldoc.LoadXml(xml);
                    XmlNamespaceManager namespaceManager = FormUtility.LoadXmlNamespace(xmldoc);
                    XmlNodeList nodeList = xmldoc.SelectNodes(theXmlXPath, namespaceManager);
                    foreach (XmlNode node in nodeList)
                    {
                        if (firstValue)
                        {
                            valueWriter.Write(",");
                        }
                        // Attributes contribute their Value and other nodes their InnerText.
                        // sqlEscape doubles each single quote per node, and xmlEscape is applied
                        // afterwards to the whole joined string.
                        if (node.NodeType == XmlNodeType.Attribute)
                        {
                            valueWriter.Write(sqlEscape ? node.Value.Replace("'", "''") : node.Value);
                        }
                        else
                        {
                            valueWriter.Write(sqlEscape ? node.InnerText.Replace("'", "''") : node.InnerText);
                        }
                        firstValue = true;
                    }
                    valueWriter.Close();
                    replacement = valueWriter.ToString();
                    if (xmlEscape)
                    {
                        replacement = System.Security.SecurityElement.Escape(replacement);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    // On an error the token is left as the bracketed path without its @, so the
                    // column pass that follows matches it again as a column name.
                    replacement = "[" + theXmlXPath + "]";
                }
            }
            else
            {
                replacement = "[" + theXmlXPath + "]";
            }

            return theDelimiter + replacement;
        }

        /// <summary>
        /// Works like ReplaceXmlValue but reads the column named in the brackets. It opens the site
        /// and web from the stored IDs under elevated privileges, takes the item by listGuid and
        /// itemId, converts the value with SVUtility.SafeToString and escapes it as the flags ask.
        /// An exception caught here leaves the token as [column].
        /// </summary>
        private string ReplaceSharePointColumnValue(Match m)
        {
            trace_logger.Entering();
            string theColumnName = m.Groups[1].ToString();
            string theDelimiter = "";

            bool theValue = true;
            if (useAtSign)
            {
                if (m.Groups[0].ToString().Substring(0,1) != "@")
                {
                    theValue = false;
                    if (m.Groups[0].ToString().Substring(0, 1) != "[")
                    {
                        theDelimiter = m.Groups[0].ToString().Substring(0, 1);
                    }
                }
            }
            else
            {
                if (m.Groups[0].ToString().Substring(0, 1) != "[")
                {
                    theDelimiter = m.Groups[0].ToString().Substring(0, 1);
                }
            }

            string theReturn = "";
            if (theValue)
            {
                try
                {
                    SPSecurity.CodeToRunElevated elevatedAction = delegate ()
                    {
                        using (SiteWebPair siteWebPair = SVCoreUtility.GetSiteWebPair(siteGuid, webGuid))
                        {
                            SPSite site = siteWebPair.Site;
                            SPWeb web = siteWebPair.Web;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Web URL: {0}", web.Url);
                                logger.Debug("List GUID: {0}", listGuid);
                            }
                            SPList list = web.Lists[listGuid];
                            SPListItem item = list.GetItemById(itemId);
                            theReturn = SVUtility.SafeToString(item[theColumnName]);
                            if (sqlEscape)
                            {
                                theReturn = theReturn.Replace("'", "''");
                            }
                            if (xmlEscape)
                            {
                                theReturn = System.Security.SecurityElement.Escape(theReturn);
                            }
                        }
                    };
                    SVCoreUtility.RunWithElevatedPrivileges(elevatedAction);
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception thrown (continuing): {0}", ex.ToString());
                    theReturn = "[" + theColumnName + "]";
                }
            }
            else
            {
                theReturn = "[" + theColumnName + "]";
            }

            trace_logger.Exiting();
            return theDelimiter + theReturn;
        }

        /// <summary>
        /// theReferenceId must be a 36-character GUID, one separator character and the item ID, so
        /// a GUID followed by ";12" gives item 12. Current-user tokens carry an @ only in at-sign
        /// mode, but site tokens are always matched without one. UserName and UserDomain come from
        /// after and before the login's first backslash; without a backslash, those tokens are left
        /// for the column pass.
        /// </summary>
        protected String ProcessArgumentSubstitutions(String theArguments, SPWeb theWeb, ISVUser theUser, string theReferenceId, String theXml, Boolean theSqlEscape, Boolean theUseAtSign, Boolean theXmlEscape = false)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Arguments: {0}", theArguments);
                logger.Debug("Reference ID: {0}", theReferenceId);
                logger.Debug("XML: {0}", theXml);
            }

            string theArgs = theArguments;

            if (theWeb != null)
            {
                if (theUser == null)
                {
                    theUser = new SVUserSPUserImpl(theWeb.CurrentUser);
                }

                if (theUser != null)
                {
                    if (theUseAtSign)
                    {
                        theArgs = theArgs.Replace("@[$CurrentUser.LoginName]", theUser.LoginName);
                        theArgs = theArgs.Replace("@[$CurrentUser.Email]", theUser.Email);
                        theArgs = theArgs.Replace("@[$CurrentUser.Name]", theUser.Name);
                        if (theUser.LoginName != null && theUser.LoginName.Length > 0 && theUser.LoginName.IndexOf("\\") != -1)
                        {
                            theArgs = theArgs.Replace("@[$CurrentUser.UserName]", theUser.LoginName.Substring(theUser.LoginName.IndexOf("\\") + 1));
                            theArgs = theArgs.Replace("@[$CurrentUser.UserDomain]", theUser.LoginName.Substring(0, theUser.LoginName.IndexOf("\\")));
                        }
                    }
                    else
                    {
                        theArgs = theArgs.Replace("[$CurrentUser.LoginName]", theUser.LoginName);
                        theArgs = theArgs.Replace("[$CurrentUser.Email]", theUser.Email);
                        theArgs = theArgs.Replace("[$CurrentUser.Name]", theUser.Name);
                        if (theUser.LoginName != null && theUser.LoginName.Length > 0 && theUser.LoginName.IndexOf("\\") != -1)
                        {
                            theArgs = theArgs.Replace("[$CurrentUser.UserName]", theUser.LoginName.Substring(theUser.LoginName.IndexOf("\\") + 1));
                            theArgs = theArgs.Replace("[$CurrentUser.UserDomain]", theUser.LoginName.Substring(0, theUser.LoginName.IndexOf("\\")));
                        }
                    }
                }
                theArgs = theArgs.Replace("[$Site.Url]", theWeb.Url);
                theArgs = theArgs.Replace("[$Site.ServerRelativeUrl]", theWeb.ServerRelativeUrl);
				// [$Site.Authority] becomes the scheme, host and port part of the web URL, with no
				// path.
				Uri theWebUri = new Uri(theWeb.Url);
                theArgs = theArgs.Replace("[$Site.Authority]", theWebUri.GetLeftPart(UriPartial.Authority));
            }

            sqlEscape = theSqlEscape;
            xmlEscape = theXmlEscape;
            xml = theXml;
            if (theWeb != null)
            {
                siteGuid = theWeb.Site.ID;
                webGuid = theWeb.ID;
            }
            if (theReferenceId != null && theReferenceId.Length > 0)
            {
                listGuid = new Guid(theReferenceId.Substring(0,36));
                itemId = System.Convert.ToInt32(theReferenceId.Substring(37));
            }
            // Set from the caller, so the '@' branch in the callbacks follows the requested mode.
            useAtSign = theUseAtSign;
            string pattern;
            // The XPath pass runs only when XML is given, and only on tokens starting with /. It
            // runs first, so those tokens are already gone when the general pass treats bracketed
            // text as column names.
            if (xml != null && xml.Length > 0)
            {
                pattern = @".?\[(/[^\]]+)\]";
                theArgs = Regex.Replace(theArgs, pattern,
                              new MatchEvaluator(ReplaceXmlValue));
            }
            pattern = @".?\[([^\]]+)\]";
            theArgs = Regex.Replace(theArgs, pattern,
                          new MatchEvaluator(ReplaceSharePointColumnValue));

            trace_logger.Exiting();
            return theArgs;
        }

        protected ISVUser GetCurrentUser(SPWeb theWeb, string theLoginName)
        {
            // Finds the user with this login name in the web's user collection.
            SVUserCollection theUserCollection = SVUtility.GetUserCollection(theWeb, true);
            return theUserCollection.GetByUserName(theLoginName);
        }

        protected string GetLoginNameHash(string theLoginName)
        {
            return SVUtility.GetLoginNameHash(theLoginName);
        }
    }
}

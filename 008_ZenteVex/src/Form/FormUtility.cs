/*
 * Static helpers for form processing on SharePoint: they read values out of form XML, copy and
 * rename subtrees between form documents, substitute bracketed workflow variables into strings,
 * fill repeating sections with rows of values, and build cache, temp and URL paths for a form
 * identified by site, web, item and version. GetFormFieldMap produces the map that CopyXml
 * consumes. InsertFormValues relies on UpdateRepeatingSectionsList, IsEmpty and ClearText to find
 * and prepare rows. ReplaceName hands its mapping table to the ReplaceOpen and ReplaceClose regex
 * callbacks through a per-thread data slot, so that slot must be set before the callbacks run.
 * SharePoint lookups run in elevated delegates that write their result into captured variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Web.Services.Protocols;
using System.Xml;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCache;
using ZenteVex.SVConfig;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;
using ZenteVex.WorkFlow;
using ZenteVex.WorkFlow.Eval;
using Talberen.Solution;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace ZenteVex.Form
{
    public class FormUtility
    {
        /// <summary>
        /// Extension that FormZombieFileName appends to a view name to form the file name that
        /// GetFormZombie deserializes; for example, view "Main" becomes "Main.fz" inside the form
        /// cache directory.
        /// </summary>
        public const string FormZombieFileExtension = ".fz";

        /// <summary>
        /// Path segment placed after the configured temp or public temp root by
        /// GetFormCacheDirectory and GetFormPublicTempDirectory; it ends in a backslash, so it is
        /// joined directly before the next segment. The server-relative URL builder appends its own
        /// "form/" literal instead.
        /// </summary>
        public const string theFormSubirectory = "form\\";

        /// <summary>
        /// Per-thread slot that ReplaceName fills with its name-mapping Hashtable so the static
        /// MatchEvaluator callbacks can read it without parameters; because the slot is per thread,
        /// ReplaceName calls running on different threads each see their own table. Nothing clears
        /// the slot afterwards, so it keeps pointing at the last table set on that thread.
        /// </summary>
        static LocalDataStoreSlot localSlot = Thread.AllocateDataSlot();

        /// <summary>
        /// General logger named after the declaring type, found by reflection while the static
        /// field initializer runs; the same pattern with a "Trace." prefix gives trace_logger,
        /// which brackets most methods with Entering/Exiting calls.
        /// </summary>
        static ZenteVex.SVCore.SVLogger logger = ZenteVex.SVCore.SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        static ZenteVex.SVCore.SVLogger trace_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        static ZenteVex.SVCore.SVLogger timer_logger = ZenteVex.SVCore.SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Holds the localized message templates that the error paths below format with
        /// String.Format, for the unknown aggregation operator and the inconsistent
        /// repeating-section errors.
        /// </summary>
        static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// For MSXML version 6 only, inserts "_6" before the last dot of the name: "view1.xsl"
        /// becomes "view1_6.xsl". A name with no dot, or any other version number, is returned
        /// unchanged. The last dot is searched in the whole string, so a dot in a directory part
        /// counts if the file name has none.
        /// </summary>
        public static string GetViewFilename(int theMsxmlVersion, string theFilename)
        {
            string aReturn = theFilename;
            if (theMsxmlVersion == 6)
            {
                int aIndex = aReturn.LastIndexOf(".");
                if (aIndex != -1)
                {
                    aReturn = aReturn.Substring(0, aIndex) + "_6" + aReturn.Substring(aIndex);
                }
            }
            return aReturn;
        }

        /// <summary>
        /// Creates the SVForm external form XML consisting of the attachment XML and the process XML.
        /// </summary>
        /// <param name="theAttachmentXml">The attachment XML.</param>
        /// <param name="theAttachmentUrlPrefix">The attachment URL prefix.</param>
        /// <param name="theProcessXml">The process XML.</param>
        /// <param name="theProcessId">The process id.</param>
        /// <returns>The SVForm external state XML.</returns>
        public static string GetExternalFormXml(string theAttachmentXml, string theAttachmentUrlPrefix, string theProcessXml, long theProcessId)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Attachment XML: {0}", theAttachmentXml);
                logger.Debug("Attachment URL Prefix: {0}", theAttachmentUrlPrefix);
                logger.Debug("Process XML: {0}", theProcessXml);
                logger.Debug("Process ID: {0}", theProcessId);
            }
            // The wrapper is built by plain concatenation without escaping: the URL prefix goes
            // verbatim into a double-quoted attribute and both XML fragments are pasted in as
            // text, so callers must pass well-formed fragments and a prefix containing no double
            // quote. A typical result is <ExternalFormState><AttachmentUrlPrefix
            // url="…"/>attachments…process…<Process id="42"/></ExternalFormState>.
            StringBuilder aSB = new StringBuilder();
            aSB.Append("<ExternalFormState>");
            aSB.Append("<AttachmentUrlPrefix url=\"");
            aSB.Append(theAttachmentUrlPrefix);
            aSB.Append("\"/>");
            // Only this exact declaration text is removed; a declaration cannot appear inside the
            // ExternalFormState element, so the attachment XML must carry no other declaration
            // form (for example one with an encoding attribute) for the result to parse.
            aSB.Append(theAttachmentXml.Replace("<?xml version=\"1.0\"?>", ""));
            // The process XML is appended untouched, so it too must arrive without an XML
            // declaration.
            aSB.Append(theProcessXml);
            aSB.Append("<Process id=\"");
            aSB.Append(theProcessId.ToString());
            aSB.Append("\"/>");
            aSB.Append("</ExternalFormState>");
            string aReturn = aSB.ToString();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        public static XmlNode FindNode(XmlNode theNode,
            XmlNamespaceManager theNamespaceManager,
            string theFieldName)
        {
            return SVCore.SVCoreUtility.FindNode(theNode, theNamespaceManager, theFieldName);
        }

        /// <summary>
        /// Returns the text after the final slash: "/my:root/my:group/my:field" gives "my:field".
        /// Input with no slash comes back unchanged, and input ending in a slash gives an empty
        /// string. InsertFormValues uses this to reduce a full XPath to the name to search within
        /// one row.
        /// </summary>
        public static string GetField(string theXPath)
        {
            string aReturn = theXPath;
            int aIndex = theXPath.LastIndexOf("/");
            if (aIndex != -1)
            {
                aReturn = theXPath.Substring(aIndex + 1);
            }
            return aReturn;
        }

        public static string GetXPath(XmlNode theNode, bool useIndexes)
        {
            return SVCore.SVCoreUtility.GetXPath(theNode, useIndexes);
        }

        /// <summary>
        /// Searches outward from a starting XPath: each round tries the relative path directly
        /// under the current start, then anywhere below it, then moves the start up one parent with
        /// "/..". The round count is the number of segments in the start path plus one; for "/a/b"
        /// the split gives three parts, so four rounds run. The first match wins; null is returned
        /// if every round fails.
        /// </summary>
        public static XmlNode FindNode(XmlDocument theXmlNode,
            string theStartNodeXPath,
            string theXPath)
        {
            // Because the argument is statically an XmlDocument, this resolves to the XmlDocument
            // overload, which delegates namespace loading to SVCoreUtility.
            XmlNamespaceManager aNamespaceManager = LoadXmlNamespace(theXmlNode);
            int aCount = theStartNodeXPath.Split('/').Length;
            string aStartNodeXPath = theStartNodeXPath;
            XmlNode aNode = null;
            for (int i = 0; i <= aCount; i++)
            {
                aNode = theXmlNode.SelectSingleNode(aStartNodeXPath + "/" + theXPath, aNamespaceManager);
                if (aNode != null)
                {
                    break;
                }
                // Fallback to any descendant depth below the current start node, so a field nested
                // inside intermediate groups is still found before the search widens to the
                // parent.
                aNode = theXmlNode.SelectSingleNode(aStartNodeXPath + "//*/" + theXPath, aNamespaceManager);
                if (aNode != null)
                {
                    break;
                }
                // Appending "/.." keeps the original path and climbs one level per round: "/a/b"
                // becomes "/a/b/..", then "/a/b/../..".
                aStartNodeXPath += "/..";
            }
            return aNode;
        }

        /// <summary>
        /// Copies exported field values from form XML into the caller's Hashtable, driven by the
        /// form's element infos. Excluded fields are skipped, and nothing is written for a field
        /// whose XPath matches nothing (except "count"), so any existing Hashtable entry for it is
        /// left as it was. The XML is parsed only when at least one element info exists, so
        /// malformed XML does not fail a form that exports no fields.
        /// </summary>
        public static void ProcessExportedFields(Hashtable theHashtable, IForm theForm, string theFormXml, string[] theExcludeFields)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Hashtable: {0}", LogUtility.GetString(theHashtable));
                logger.Debug("Form XML: {0}", theFormXml);
                logger.Debug("Exclude Fields: {0}", LogUtility.GetString(theExcludeFields));
            }
            FormElementInfo[] aInfos = theForm.GetFormElementInfos();
            // Membership set for excluded names; the Hashtable indexer returns null for an absent
            // key, which is what the later "!= null" test relies on.
            Hashtable aExcludeTable = new Hashtable();
            if (theExcludeFields != null)
            {
                for (int i = 0; i < theExcludeFields.Length; i++)
                {
                    aExcludeTable[theExcludeFields[i]] = true;
                }
            }
            if (aInfos != null && aInfos.Length > 0)
            {
                logger.Info("Element Infos is non-null.");
                XmlDocument aXmlDocument = new XmlDocument();
                // Processing needs to happen after creating XMLDocument
                aXmlDocument.LoadXml(theFormXml);
                XmlNamespaceManager aNamespaceManager = LoadXmlNamespace(aXmlDocument);
                for (int i = 0; i < aInfos.Length; i++)
                {
                    FormElementInfo aInfo = aInfos[i];
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Element Info field: {0}", aInfo.Field);
                    }
                    if (aExcludeTable[aInfo.Field] != null)
                    {
                        logger.Info("Field is excluded.  Continuing.");
                        continue;
                    }
                    // Null or "first" takes the first match in document order; every other
                    // aggregation needs the full node list.
                    if (aInfo.Aggregation == null || aInfo.Aggregation == "first")
                    {
                        logger.Info("Aggregation is null or first.");
                        XmlNode aNode = aXmlDocument.SelectSingleNode(aInfo.Xpath, aNamespaceManager);
                        if (aNode != null)
                        {
                            logger.Info("XML node is non-null.");
                            string aType = aInfo.Type;
                            // Any prefix is accepted before ":date" or ":dateTime", so "xs:date"
                            // and "my:date" both qualify. DateTime.Parse uses the current culture
                            // and throws on text it cannot read; empty text skips the field so a
                            // blank date leaves no entry rather than failing.
                            if (aType.EndsWith(":date") || aType.EndsWith(":dateTime"))
                            {
                                logger.Info("Node is a date.");
                                if (aNode.InnerText.Length > 0)
                                {
                                    theHashtable[aInfo.Field] = DateTime.Parse(aNode.InnerText);
                                }
                            }
                            else
                            {
                                logger.Info("Node is not a date.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Field: {0} = Value: {1}", aInfo.Field, aNode.InnerText);
                                }
                                theHashtable[aInfo.Field] = aNode.InnerText;
                            }
                        }
                    }
                    else
                    {
                        logger.Info("Aggregation is non-null and not first.");
                        // Collects every node matching the field XPath in document order; the
                        // branches below reduce this list according to the aggregation name.
                        XmlNodeList aList = aXmlDocument.SelectNodes(theForm.GetFormElementInfos()[i].Xpath, aNamespaceManager);
                        // "last" takes the final match. In this branch only types ending in
                        // ":date" are parsed as dates; any other type, ":dateTime" included, is
                        // stored as its text.
                        if (aInfo.Aggregation == "last")
                        {
                            if (aList.Count > 0)
                            {
                                XmlNode aNode = aList.Item(aList.Count - 1);
                                if (aInfo.Type.EndsWith(":date"))
                                {
                                    if (aNode.InnerText.Length > 0)
                                    {
                                        theHashtable[aInfo.Field] = DateTime.Parse(aNode.InnerText);
                                    }
                                }
                                else
                                {
                                    theHashtable[aInfo.Field] = aNode.InnerText;
                                }
                            }
                        }
                        else if (aInfo.Aggregation == "count")
                        {
                            // Zero matches store 0, so unlike the other branches this field is
                            // always set when it is not excluded.
                            theHashtable[aInfo.Field] = (aList != null) ? aList.Count : 0;
                        }
                        else if (aInfo.Aggregation == "merge" ||
                            aInfo.Aggregation == "plaintext")
                        {
                            // Joins the text of all matches with commas and no spaces: matches
                            // "a", "b", "c" give "a,b,c". With no matches the field is not
                            // written; text that itself contains commas is not escaped.
                            if (aList.Count > 0)
                            {
                                StringWriter aStringWriter = new StringWriter();
                                for (int j = 0; j < aList.Count; j++)
                                {
                                    if (j > 0)
                                    {
                                        aStringWriter.Write(",");
                                    }
                                    XmlNode aNode = aList.Item(j);
                                    aStringWriter.Write(aNode.InnerText);
                                }
                                aStringWriter.Close();
                                theHashtable[aInfo.Field] = aStringWriter.ToString();
                            }
                        }
                        else
                        {
                            // Any other aggregation name stops the whole export by throwing a
                            // localized exception; fields processed before it have already been
                            // written into the Hashtable.
                            logger.Error("Unknown aggregation operator '" + aInfo.Aggregation + "'.");
                            string aMessage = String.Format(rm.GetString("SharePoint.Page.FillOutFormPage.UnknownAggregationOperator"), aInfo.Aggregation);
                            throw new Exception(aMessage);
                        }
                    }
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Hashtable on exit: {0}", LogUtility.GetString(theHashtable));
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Returns null when GetFormInfo returns null; since GetFormInfo catches every exception, a
        /// bad GUID string, a missing item or a missing template all surface here as null rather
        /// than as an error. Otherwise the site and web are opened (disposed by the using block),
        /// an IFormSource is obtained for the web URL from the configured factory, and the form is
        /// loaded by its identifier. This part is not run elevated.
        /// </summary>
        public static IForm GetForm(string theSiteGuid, string theWebGuid, string theReferenceId)
        {
            trace_logger.Entering();
            IForm aReturn = null;
            FormInfo aFormInfo = GetFormInfo(theSiteGuid, theWebGuid, theReferenceId);
            if (aFormInfo != null)
            {
                Guid aSiteGuid = new Guid(theSiteGuid);
                Guid aWebGuid = new Guid(theWebGuid);
                SiteWebPair aPair = SVCoreUtility.GetSiteWebPair(aSiteGuid, aWebGuid);
                using (aPair)
                {
                    SPSite aSite = aPair.Site;

                    SPWeb aWeb = aPair.Web;

                    IFormSourceFactory aFormSourceFactory = (IFormSourceFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormSourceFactory));
                    IFormSource aFormSource = aFormSourceFactory.GetFormSource(aWeb.Url);
                    SVConfigurationContext aConfigurationContext = new SVConfigurationContext(aSiteGuid, aWebGuid);
                    aReturn = aFormSource.GetForm(aConfigurationContext, aFormInfo.Id, true);
                }
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Runs elevated: it opens the site and web, finds the submitted list item by reference id,
        /// reads its SVVersion, and takes the parent list's title as the form name. It then locates
        /// "&lt;title&gt;.xsn" in the forms library and builds a FormIdentifier from the site ID,
        /// web ID, template file's item ID and the submitted item's SVVersion. Any exception is
        /// logged as a warning and the method returns null.
        /// </summary>
        public static FormInfo GetFormInfo(string theSiteGuid, string theWebGuid, string theReferenceId)
        {
            trace_logger.Entering();
            FormInfo aReturn = null;

            {
                SPSecurity.CodeToRunElevated aDelegate = new SPSecurity.CodeToRunElevated(delegate()
                {
                    Guid aSiteGuid = new Guid(theSiteGuid);
                    Guid aWebGuid = new Guid(theWebGuid);
                    {
                        SiteWebPair aPair = SVCoreUtility.GetSiteWebPair(aSiteGuid, aWebGuid);
                        using (aPair)
                        {
                            SPSite aSite = aPair.Site;

                            SPWeb aWeb = aPair.Web;

                            aWeb.Lists.IncludeRootFolder = true;
                            logger.Info("About to get the Forms folder.");
                            SPFolder aFolder = aWeb.GetFolder(SVConstants.FORMSLIBRARY_NAME);
                            logger.Info("Got the Forms folder.");

                            logger.Info("About to get the list item.");
                            SPListItem aListItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem(theReferenceId, aWeb);
                            logger.Info("Got the list item.");

                            logger.Info("About to get the SVVersion.");
                            // The version comes from the submitted item, not the template. The
                            // unboxing cast requires the field to hold an int; any other value
                            // throws InvalidCastException, which the outer catch turns into a null
                            // result.
                            int aSVVersion = (int)aListItem["SVVersion"];
                            logger.Info("Got the SVVersion.");

                            logger.Info("About to get the name.");
                            string aName = aListItem.ParentList.Title;
                            logger.Info("Got the name.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Name: {0}", aName);
                            }

                            logger.Info("About to get the file.");
                            // The template is found by naming convention: a list titled "Expenses"
                            // maps to "Expenses.xsn" in the forms folder.
                            SPFile aFile = aFolder.Files[aName + ".xsn"];
                            logger.Info("Got the file.");

                            logger.Info("About to get the list item.");
                            // The variable is switched to the template file's item, so the
                            // identifier below carries the template item's ID while still using
                            // the version read from the submitted item.
                            aListItem = aFile.Item;
                            logger.Info("Got the list item.");

                            FormElementInfo[] aInfos = new FormElementInfo[0];

                            logger.Info("About to create the FormIdentifier.");
                            FormIdentifier aFormId = new FormIdentifier(aSite.ID.ToString(), aWeb.ID.ToString(), aListItem.ID.ToString(), aSVVersion.ToString());
                            logger.Info("Created the FormIdentifier.");

                            logger.Info("About to create the FormInfo.");
                            // The element infos are passed empty, and the template file's
                            // UIVersion is recorded next to the identifier, so the two versions
                            // can differ.
                            aReturn = new FormInfo(aFormId, aName, aName, aInfos, aFile.UIVersion, true);
                            logger.Info("Created the FormInfo.");
                        }
                    }
                });
                try
                {
                    SVCore.SVCoreUtility.RunWithElevatedPrivileges(aDelegate);
                }
                catch (Exception aException)
                {
                    // Swallowing the exception gives callers a single "not found" signal (null)
                    // for every failure inside the elevated block.
                    logger.Warn("Exception thrown (continuing): {0}", aException.ToString());
                    aReturn = null;
                }
            }

            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Loads the namespace manager
        /// </summary>
        /// <param name="xmlDoc">The XML document</param>
        /// <returns>The namespace manager</returns>
        public static XmlNamespaceManager LoadXmlNamespace(XmlDocument xmlDoc)
        {
            trace_logger.Entering();
            XmlNamespaceManager aReturn = SVCoreUtility.LoadXmlNamespace(xmlDoc);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Builds a namespace manager by walking from the node up through every ancestor and
        /// registering each "xmlns:prefix" attribute it finds. Default namespace declarations (a
        /// bare "xmlns") are not registered because the name must start with "xmlns:". The node
        /// must belong to a document, because OwnerDocument supplies the name table; an XmlDocument
        /// has no owner document, which is why the XmlDocument overload exists.
        /// </summary>
        public static XmlNamespaceManager LoadXmlNamespace(XmlNode xmlNode)
        {
            trace_logger.Entering();
            XmlDocument aXmlDocument = xmlNode.OwnerDocument;
            XmlNamespaceManager aNamespaceManager = new XmlNamespaceManager(aXmlDocument.NameTable);
            while (xmlNode != null)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Considering XML: {0}", xmlNode.OuterXml);
                }
                // Non-element nodes such as the document node have a null Attributes collection,
                // so the check lets the walk continue up to the root.
                if (xmlNode.Attributes != null)
                {
                    foreach (XmlAttribute aAttrib in xmlNode.Attributes)
                    {
                        if (aAttrib.Name.IndexOf("xmlns:") == 0)
                        {
                            logger.Info("Found a namespace.");
                            // Removes the six characters of "xmlns:" to leave the prefix:
                            // "xmlns:my" registers "my".
                            string aNamespaceName = aAttrib.Name.Substring(6);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("About to add the namespace '{0}' with value '{1}.", aNamespaceName, aAttrib.Value);
                            }
                            aNamespaceManager.AddNamespace(aNamespaceName, aAttrib.Value);
                        }
                    }
                }
                // The loop ends when the document node is passed, because its ParentNode is null.
                xmlNode = xmlNode.ParentNode;
            }
            trace_logger.Exiting();
            return aNamespaceManager;
        }

        /// <summary>
        /// Adjusts a data-connection string for two cases. A DSN-based Access connection string
        /// gets an explicit driver clause prepended. When the command text contains "shape" in any
        /// letter case and the string names the Jet OLE DB provider, the provider is wrapped by the
        /// data-shaping provider: "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x" becomes
        /// "Provider=MSDataShape;Data Provider=Microsoft.Jet.OLEDB.4.0;Data Source=x". The
        /// connection-string checks are case-sensitive, and "shape" matches anywhere in the
        /// command, not only as a keyword.
        /// </summary>
        public static string ProcessConnectionString(string theConnectionString, string theCommand)
        {
            trace_logger.Entering();
            if (theConnectionString.IndexOf("DSN=MS Access Database") != -1)
            {
                theConnectionString = "Driver=Microsoft Access Driver (*.mdb);" + theConnectionString;
            }
            if (theCommand.ToLower().IndexOf("shape") != -1 && theConnectionString.IndexOf("Provider=Microsoft.Jet.OLEDB.4.0") != -1)
            {
                theConnectionString = theConnectionString.Replace("Provider=Microsoft.Jet.OLEDB.4.0", "Provider=MSDataShape;Data Provider=Microsoft.Jet.OLEDB.4.0");
            }
            trace_logger.Exiting();
            return theConnectionString;
        }

        public static string StripIndexes(string theXPath)
        {
            trace_logger.Entering();
            string aReturn = Regex.Replace(theXPath, "\\[[0-9]+\\]", "");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("XPath: {0}", theXPath);
                logger.Debug("Return: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Trims whitespace, then removes at most one leading "[" and one trailing "]", each
        /// independently: " [Title] " gives "Title", "[[x]]" gives "[x]", and "x]" gives "x". The
        /// variable-replacement methods and QuerySharePointList use it to turn bracketed tokens
        /// into bare names.
        /// </summary>
        public static string StripBrackets(string theColumn)
        {
            trace_logger.Entering();
            theColumn = theColumn.Trim();
            if (theColumn.StartsWith("["))
            {
                theColumn = theColumn.Substring(1);
            }
            if (theColumn.EndsWith("]"))
            {
                theColumn = theColumn.Substring(0, theColumn.Length - 1);
            }
            trace_logger.Exiting();
            return theColumn;
        }

        /// <summary>
        /// Recursively joins element names with "/" from the top element down to the given node,
        /// with no predicates or indexes. Recursion stops at a node whose parent is the document or
        /// null; an XmlAttribute has a null ParentNode, so an attribute yields only its own name. A
        /// null node yields an empty string.
        /// </summary>
        private static string GetFullPathInternal(XmlNode theNode)
        {
            trace_logger.Entering();
            string aReturn = "";
            if (theNode != null)
            {
                if (theNode.ParentNode == null || theNode.ParentNode == theNode.OwnerDocument)
                {
                    aReturn = theNode.Name;
                }
                else
                {
                    aReturn = GetFullPathInternal(theNode.ParentNode) + "/" + theNode.Name;
                }
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Adds the leading slash: element b under root a gives "/a/b", and a null node gives "/".
        /// </summary>
        public static string GetFullPath(XmlNode theNode)
        {
            trace_logger.Entering();
            string aReturn = "/" + GetFullPathInternal(theNode);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Regex callback for opening tags matched by "&lt;(name)[ /&gt;]": group 1 is the old
        /// name, and the last character of the whole match is the delimiter after it. The result
        /// keeps that delimiter, so with a map from my:a to my:b, "&lt;my:a&gt;" becomes
        /// "&lt;my:b&gt;" and "&lt;my:a/&gt;" becomes "&lt;my:b/&gt;". The mapping comes from the
        /// thread slot set by ReplaceName.
        /// </summary>
        static string ReplaceOpen(Match m)
        {
            string aName = m.Groups[1].ToString();
            Hashtable aHashtable = (Hashtable)Thread.GetData(localSlot);
            string aNameVersion = (string)aHashtable[aName];
            return "<" + aNameVersion + m.Groups[0].ToString().Substring(m.Groups[0].ToString().Length - 1);
        }

        /// <summary>
        /// Closing-tag counterpart of ReplaceOpen for matches of "&lt;/(name)[ &gt;]":
        /// "&lt;/my:a&gt;" becomes "&lt;/my:b&gt;", with the mapped name again read from the thread
        /// slot.
        /// </summary>
        static string ReplaceClose(Match m)
        {
            string aName = m.Groups[1].ToString();
            Hashtable aHashtable = (Hashtable)Thread.GetData(localSlot);
            string aNameVersion = (string)aHashtable[aName];
            return "</" + aNameVersion + m.Groups[0].ToString().Substring(m.Groups[0].ToString().Length - 1);
        }

        /// <summary>
        /// Replaces the old SharePoint definition name with the new SharePoint definition name
        /// in the XML string.
        /// </summary>
        /// <returns>The converted XML source</returns>
        static string ReplaceName(string theXml, Hashtable h)
        {
            // The table must be in the slot before Regex.Replace runs, because the static
            // evaluators have no other way to receive it.
            Thread.SetData(localSlot, h);
            string pattern;
            // Keys are processed one after another on the running string, so when a mapped-to name
            // is itself a key, the Hashtable's key order decides whether it is renamed again.
            // Requiring a space, slash or '>' after the name stops "my:a" from matching inside
            // "<my:ab>".
            foreach (string aName in h.Keys)
            {
                pattern = "<(" + aName + ")[ />]";
                theXml = Regex.Replace(theXml, pattern, new MatchEvaluator(FormUtility.ReplaceOpen));
                pattern = "</(" + aName + ")[ >]";
                theXml = Regex.Replace(theXml, pattern, new MatchEvaluator(FormUtility.ReplaceClose));
            }
            return theXml;
        }
 
        /// <summary>
        /// For each node in the map's copy list, takes the first element with that name anywhere in
        /// the source, renames the elements in its text form using the source-to-destination map,
        /// and reparses the result. It then replaces the first destination element named by the map
        /// with an imported deep copy. After each source node that was found, the destination is
        /// reserialized with every "xmlns:" declaration after the first '&gt;' removed and then
        /// reloaded. Source names that match nothing are skipped.
        /// </summary>
        public static void CopyXml(XmlDocument theSourceXmlDocument,
            XmlNamespaceManager theSourceNamespaceManager,
            XmlDocument theDestinationXmlDocument,
            XmlNamespaceManager theDestinationNamespaceManager,
            FormFieldMap theMap)
        {
            trace_logger.Entering();
            ArrayList aCopyNodes = theMap.CopyNodes;
            foreach (string aCopyNode in aCopyNodes)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to process source: {0}", aCopyNode);
                }
                XmlNode aNode = theSourceXmlDocument.SelectSingleNode("//" + aCopyNode, theSourceNamespaceManager);
                if (aNode != null)
                {
                    logger.Info("Node selection returned a node.");
                        logger.Info("About to get the string.");
                        string aInnerXml = SVUtility.GetString(aNode);
                        logger.Info("Got the string.");
                        if (logger.IsDebugEnabled)
                            logger.Debug("Before ReplaceName: {0}", aInnerXml);
                        string aReplaced = FormUtility.ReplaceName(aInnerXml, theMap.SourceToDestinationHashtable);
                        if (logger.IsDebugEnabled)
                            logger.Debug("After ReplaceName: {0}", aReplaced);
                        XmlDocument aTempDocument = new XmlDocument();
                        // The renamed text must parse as a single well-formed element; any prefix
                        // used inside it must be declared within that text, otherwise LoadXml
                        // throws and the copy stops.
                        aTempDocument.LoadXml(aReplaced);
                        XmlNode aImportNode = aTempDocument.DocumentElement;
                        // The destination name is looked up with the original source key, not the
                        // renamed text, so the map must contain an entry for every copy node.
                        string aDestinationNode = (string)theMap.SourceToDestinationHashtable[aCopyNode];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Destination node: {0}", aDestinationNode);
                        }
                        aNode = theDestinationXmlDocument.SelectSingleNode("//" + aDestinationNode, theDestinationNamespaceManager);
                        if (aNode != null)
                        {
                            logger.Info("Destination node selection returned a node.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Destination before import: {0}", SVUtility.GetString(theDestinationXmlDocument));
                            }
                            // Nodes from the temporary document cannot be inserted into another
                            // document directly, so a deep import into the destination's context
                            // is required before ReplaceChild.
                            aImportNode = theDestinationXmlDocument.ImportNode(aImportNode, true);
                            // The whole destination element is replaced, including its attributes
                            // and children; nothing from the old destination node survives.
                            aNode.ParentNode.ReplaceChild(aImportNode, aNode);
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Destination after import: {0}", SVUtility.GetString(theDestinationXmlDocument));
                            }
                        }
                    // Strip all non-root xmlns attribute.
                    logger.Info("About to strip all non-root xmlns attributes.");
                    // This namespace cleanup runs once per source node that was found, even when
                    // no destination node matched, and it reloads the destination each time.
                    string aDocumentString = SVUtility.GetString(theDestinationXmlDocument);
                    StringManipulator aSM = new StringManipulator(aDocumentString);
                    // The first '>' in the serialized text marks the search start, so declarations
                    // written at or before that point are kept and only later ones are removed;
                    // each removed prefix must also be declared there for the reload to parse.
                    int aRootPos = aSM.Find(">", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart).Position;
                    int aXmlnsLocation = aSM.Find("xmlns:", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart).Position;
                    // Each pass finds the two quotes around the declaration's value, deletes the
                    // span from "xmlns:" to the second quote's position, and rescans from the
                    // saved start because the deletion shifts all later offsets.
                    while (aXmlnsLocation != -1)
                    {
                        // Find the beginning of the value.
                        aSM.Find("\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
                        // Find the ending of the value.
                        aSM.Find("\"", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart);
                        int aLength = aSM.Position - aXmlnsLocation;
                        // Reset the position to the beginning of the xmlns result.
                        aSM.Position = aXmlnsLocation;
                        aSM.Replace("", aLength);
                        aSM.Position = aRootPos;
                        aXmlnsLocation = aSM.Find("xmlns:", StringManipulator.FindType.CaseSensitive, StringManipulator.PositionType.PositionAtStart).Position;
                    }
                    // Reloading replaces the document's whole content, so node references held by
                    // the caller from before this point no longer belong to the tree.
                    theDestinationXmlDocument.LoadXml(aSM.Value);
                    logger.Info("Stripped all non-root xmlns attributes.");
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Resolves the form's cache directory from the reference, appends the view name and ".fz",
        /// and binary-deserializes the FormZombie stored there. A missing file throws
        /// FileNotFoundException to the caller; the finally block closes the stream whether or not
        /// deserialization succeeds.
        /// </summary>
        public static FormZombie GetFormZombie(string theViewName, string theFormReference)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("View Name: {0}", theViewName);
                logger.Debug("Form Reference: {0}", theFormReference);
            }
            string aFormCacheDirectory = FormUtility.GetFormCacheDirectory(theFormReference);
            string aFormZombieFileName = FormUtility.FormZombieFileName(aFormCacheDirectory, theViewName);
            // A view name that resolves outside the cache directory, for example "..\..\other",
            // fails this check and throws ArgumentException before any file is opened.
            if (!IsPathInDirectory(aFormZombieFileName, aFormCacheDirectory))
            {
                throw new ArgumentException("The view name does not denote a file in the form cache directory.", "theViewName");
            }
            FormZombie aReturn = null;
            Stream aStream = null;
            try
            {
                aStream = File.OpenRead(aFormZombieFileName);
                BinaryFormatter aFormatter = new BinaryFormatter();
                aReturn = (FormZombie)aFormatter.Deserialize(aStream);
            }
            finally
            {
                if (aStream != null)
                {
                    aStream.Close();
                }
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Both paths go through Path.GetFullPath, which resolves ".." segments and relative paths,
        /// before the prefix test. The trailing backslash on the directory stops "C:\cache\form1"
        /// from prefix-matching "C:\cache\form10\x.fz". The comparison is ordinal and ignores case,
        /// as Windows paths do. An invalid path makes GetFullPath throw.
        /// </summary>
        private static bool IsPathInDirectory(string thePath, string theDirectory)
        {
            string aDirectory = Path.GetFullPath(theDirectory);
            if (!aDirectory.EndsWith(@"\"))
            {
                aDirectory += @"\";
            }
            string aPath = Path.GetFullPath(thePath);
            return aPath.StartsWith(aDirectory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses a list such as "my:Total=my:Sum, my:Dest=my:Src" into a map whose keys are source
        /// names (the right side) and whose values are destination names (the left side), each
        /// passed through the zombie's GetNameWithPrefix. It then decides which sources to copy: a
        /// source whose first matching element has an ancestor that is also a source key is
        /// dropped, because copying the ancestor already carries it. Sources not found in the
        /// document stay in the copy list.
        /// </summary>
        public static FormFieldMap GetFormFieldMap(XmlDocument theXmlDocument,
            XmlNamespaceManager theNamespaceManager,
            string theFieldMap,
            FormZombie theFormZombie)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Field Map: {0}", theFieldMap);
            }
            ArrayList aCopyNodes = new ArrayList();
            Hashtable aHashtable = new Hashtable();
            // Splitting on commas means a name cannot itself contain a comma; TrimStrings strips
            // the spaces around each entry.
            string[] aMaps = theFieldMap.Split(',');
            aMaps = SVCoreUtility.TrimStrings(aMaps);
            if (aMaps != null)
            {
                for (int i = 0; i < aMaps.Length; i++)
                {
                    string aMap = aMaps[i];
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to process field: {0}", aMap);
                    }
                    string[] aTokens = aMap.Split('=');
                    aTokens = SVCoreUtility.TrimStrings(aTokens);
                    // Entries without exactly one '=' (for example "a" or "a=b=c") are ignored. If
                    // the same source appears twice, the later destination overwrites the earlier
                    // one.
                    if (aTokens != null && aTokens.Length == 2)
                    {
                        logger.Info("Equals parsing worked.");
                        string aSourceKey = theFormZombie.GetNameWithPrefix(aTokens[1]);
                        string aDestinationKey = theFormZombie.GetNameWithPrefix(aTokens[0]);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to add map: '{0}' = '{1}'", aSourceKey, aDestinationKey);
                        }
                        aHashtable[aSourceKey] = aDestinationKey;
                    }
                }

                foreach (string aKey in aHashtable.Keys)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to process source: {0}", aKey);
                    }
                    logger.Info("About to select the node.");
                    XmlNode aNode = theXmlDocument.SelectSingleNode("//" + aKey, theNamespaceManager);
                    bool aCopyNode = true;
                    if (aNode != null)
                    {
                        logger.Info("Node select returned a node.");
                        XmlNode aParent = aNode.ParentNode;
                        while (aParent != null)
                        {
                            // Ancestors are compared by their qualified Name as written in the
                            // document, so this nesting test works only when the map keys use the
                            // same prefixes. For example, with my:Group1 and my:Sum both mapped
                            // and my:Sum inside my:Group1, only my:Group1 is copied.
                            if (aHashtable[aParent.Name] != null)
                            {
                                logger.Info("Lookup was non-null.  About to break.");
                                aCopyNode = false;
                                break;
                            }
                            aParent = aParent.ParentNode;
                        }
                    }
                    if (aCopyNode)
                    {
                        logger.Info("About to copy the node.");
                        aCopyNodes.Add(aKey);
                        logger.Info("Copied the node.");
                    }
                }
            }
            FormFieldMap aReturn = new FormFieldMap(aCopyNodes, aHashtable);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Best-effort validation: a missing list item or any exception from the lookup or
        /// validation returns the input attachment XML unchanged instead of failing.
        /// </summary>
        public static string GetValidatedAttachmentXML(SPWeb theWeb, string theReferenceId, string theAttachmentXml)
        {
            // We need the SPListItem.
            try
            {
                SPListItem aListItem = ZenteVex.SharePoint.Impl.SVUtility.GetListItem(theReferenceId, theWeb);
                if (aListItem != null)
                {
                    // We need to verify that all attachment URLs exist.
                    return SVCoreUtility.GetValidatedAttachmentXML(aListItem, theAttachmentXml);
                }
            }
            catch
            {
            }
            return theAttachmentXml;
        }

        /// <summary>
        /// This method will get the attachment XML
        /// but will return null if a failure occurs.
        /// </summary>
        /// <param name="theWeb">The SPWeb</param>
        /// <param name="theReferenceId">The refernece ID</param>
        /// <returns>The attachment XML</returns>
        internal static XmlDocument GetAttachmentXml(SPWeb theWeb, string theReferenceId)
        {
            // Reads the AttachmentXml field for one reference id through the remote loader while
            // elevated. An empty or null stored value produces an empty Attachments document, and
            // a non-empty one is validated before parsing. If the loader returns no values, the
            // result stays null. Any exception is logged and rethrown, so callers receive an
            // exception rather than null.
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("SPWeb: {0}", theWeb);
                logger.Debug("Reference ID: {0}", theReferenceId);
            }
            try
            {
                XmlDocument aReturn = null;
                SPSecurity.CodeToRunElevated aDelegate = new SPSecurity.CodeToRunElevated(delegate()
                {
                    using (RemoteInterfaceFactory aFactory = new RemoteInterfaceFactory())
                    {
                        ArrayList aIds = new ArrayList();
                        aIds.Add(theReferenceId);
                        object[] aValues = aFactory.Loader.GetFieldValues(aIds, theWeb.Site.ID, theWeb.ID, "AttachmentXml");
                        if (aValues != null && aValues.Length > 0)
                        {
                            aReturn = new XmlDocument();
                            object[] aAttachmentXml = (object[])aValues[1];
                            if (aAttachmentXml[1] != null && ((string)aAttachmentXml[1]).Length > 0)
                            {
                                string aTempAttachmentXml = (string)aAttachmentXml[1];
                                // We need to verify that all attachment URLs exist.
                                aTempAttachmentXml = GetValidatedAttachmentXML(theWeb, theReferenceId, aTempAttachmentXml);
                                aReturn.LoadXml(aTempAttachmentXml);
                            }
                            else
                            {
                                aReturn.LoadXml("<?xml version=\"1.0\"?><Attachments></Attachments>");
                            }
                        }
                    }
                });
                SVCore.SVCoreUtility.RunWithElevatedPrivileges(aDelegate);
                trace_logger.Exiting();
                return aReturn;
            }
            catch (Exception aException)
            {
                logger.Error("Exception thrown: {0}", aException.ToString());
                throw aException;
            }
        }

        /// <summary>
        /// Removes every leading slash: "//my:a" gives "my:a", and an empty string stays empty.
        /// </summary>
        public static string StripStartingSlashes(string theXPath)
        {
            while (theXPath.StartsWith("/"))
            {
                theXPath = theXPath.Substring(1);
            }
            return theXPath;
        }

        /// <summary>
        /// When the absolute path begins with the leading path (ignoring case), it drops the
        /// leading path plus one more character, the separator: leading "/my:root" and absolute
        /// "/my:root/my:f" give "my:f". The absolute path must be longer than the leading path for
        /// that Substring. Otherwise, including when the leading path is null, only leading slashes
        /// are removed.
        /// </summary>
        public static string StripLeadingXPath(string leadingXPath, string absoluteXPath)
        {
            if (leadingXPath != null &&
                absoluteXPath.StartsWith(leadingXPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return absoluteXPath.Substring(leadingXPath.Length + 1);
            }
            return StripStartingSlashes(absoluteXPath);
        }

        /// <summary>
        /// Strips leading slashes, then everything up to and including the first colon: "/my:field"
        /// gives "field". Only the first colon counts, so "my:a/my:b" gives "a/my:b".
        /// </summary>
        private static string ExtractFieldName(string theField)
        {
            theField = StripStartingSlashes(theField);
            int aIndex = theField.IndexOf(":");
            if (aIndex != -1)
            {
                theField = theField.Substring(aIndex + 1);
            }
            return theField;
        }

        /// <summary>
        /// Reduces the element path to its last step and tests each repeating-section XPath in the
        /// zombie by selecting "section/step" in the document; the first section that selects a
        /// node is returned, or null if none does. The element must currently exist under the
        /// section in this document to be matched.
        /// </summary>
        private static string GetRepeatingSectionXPath(XmlDocument theXmlDocument,
            XmlNamespaceManager theManager,
            FormZombie fz,
            string theElement)
        {
            trace_logger.Entering();
            string aReturn = null;
            int aLastSlash = theElement.LastIndexOf("/");
            if (aLastSlash != -1)
            {
                theElement = theElement.Substring(aLastSlash + 1);
            }
            // There can only be one repeating section that contains the XPath.
            foreach (string aProposed in fz.RepeatingSections)
            {
                if (theXmlDocument.SelectSingleNode(aProposed + "/" + theElement, theManager) != null)
                {
                    aReturn = aProposed;
                    break;
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Computes the node's XPath without indexes and returns the longest repeating-section path
        /// that is a string prefix of it. With sections "/r/g" and "/r/g/h", a node at "/r/g/h/f"
        /// gives "/r/g/h". The test is a plain string prefix, so "/r/g" would also match a node
        /// under "/r/gx". No match returns null.
        /// </summary>
        public static string GetRepeatingSection(XmlNode theNode, FormZombie fz)
        {
            trace_logger.Entering();
            string aReturn = null;
            // Leverage the fact that the most specific repeating section should be returned.
            string aXPath = GetXPath(theNode, false);
            ArrayList aProposedList = new ArrayList();
            foreach (string aProposed in fz.RepeatingSections)
            {
                if (aXPath.StartsWith(aProposed))
                {
                    aProposedList.Add(aProposed);
                }
            }
            foreach (string aProposed in aProposedList)
            {
                if (aReturn == null || aReturn.Length < aProposed.Length)
                {
                    aReturn = aProposed;
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Finds the repeating section that holds the test XPath and appends it to both lists, so
        /// the two lists stay parallel. The unindexed list always gets the section path as the
        /// zombie defines it; the indexed list gets a version carrying the test path's indexes when
        /// the test path is absolute and indexed. Nothing is added for an empty test XPath or when
        /// no section contains it.
        /// </summary>
        public static void UpdateRepeatingSectionsList(XmlDocument theXmlDocument,
            XmlNamespaceManager theManager,
            FormZombie fz,
            ArrayList theIndexedList,
            ArrayList theUnindexedList,
            string theTestXPath)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Test XPath: {0}", theTestXPath);
            }
            if (theTestXPath != null && theTestXPath.Length > 0)
            {
                logger.Info("BRANCH: Test XPath is non-null.");
                string aRepeatingSection = GetRepeatingSectionXPath(theXmlDocument, theManager, fz, theTestXPath);
                if (aRepeatingSection != null)
                {
                    logger.Info("BRANCH: Repeating section XPath was non-null.");
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Repeating Section XPath: {0}", aRepeatingSection);
                    }
                    string aTempRepeatingSection = aRepeatingSection;
                    // This branch needs an absolute path (one slash, not "//") that contains a
                    // predicate; otherwise the unindexed section path is used for both lists.
                    if (!theTestXPath.StartsWith("//") &&
                        theTestXPath.StartsWith("/") &&
                        theTestXPath.IndexOf("[") != -1)
                    {
                        // This is the case where the start is absolute, but there are indexes.
                        // For this, we need to take the test XPath and use it for the start
                        // until we get to the same predicate count.
                        logger.Info("BRANCH: About to compute repeating section XPath with indexes.");
                        string[] aTest = theTestXPath.Split('/');
                        string[] aRepeating = aRepeatingSection.Split('/');
                        aTempRepeatingSection = "";
                        // Takes as many leading segments of the test path as the section has.
                        // Section "/my:r/my:g/my:row" splits into four parts, so test
                        // "/my:r/my:g/my:row[2]/my:f" yields "/my:r/my:g/my:row[2]". The test path
                        // must have at least that many segments.
                        for (int i = 0, c = aRepeating.Length; i < c; i++)
                        {
                            aTempRepeatingSection += aTest[i];
                            if (i < (c - 1))
                            {
                                aTempRepeatingSection += "/";
                            }
                        }
                    }
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to insert the XPath: {0}", aRepeatingSection);
                    }
                    theIndexedList.Add(aTempRepeatingSection);
                    theUnindexedList.Add(aRepeatingSection);
                }
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Removes all text nodes in the XML node tree.
        /// </summary>
        /// <param name="theNode"></param>
        public static void ClearText(XmlNode theNode)
        {
            // Recursively removes Text children at every depth, leaving elements, attributes,
            // whitespace nodes and CDATA in place; this turns a cloned filled row into an empty
            // row template.
            if (theNode.ChildNodes != null)
            {
                for (int i = 0; i < theNode.ChildNodes.Count; i++)
                {
                    XmlNode aChild = theNode.ChildNodes[i];
                    if (aChild.NodeType == XmlNodeType.Text)
                    {
                        aChild.ParentNode.RemoveChild(aChild);
                        // ChildNodes is live, so after a removal the next child moves into index
                        // i; stepping back keeps it from being skipped.
                        i--;
                    }
                    else
                    {
                        ClearText(aChild);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the subtree has no Text node at any depth; attributes, whitespace and
        /// CDATA nodes do not count as content. InsertFormValues uses this to decide whether the
        /// last row of a section can be reused or a new one must be appended.
        /// </summary>
        public static bool IsEmpty(XmlNode theNode)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Node Name: {0}", theNode.Name);
            }
            bool aReturn = true;
            if (theNode.ChildNodes != null)
            {
                logger.Info("There are child nodes.");
                for (int i = 0; i < theNode.ChildNodes.Count; i++)
                {
                    XmlNode aChild = theNode.ChildNodes[i];
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Considering node with name: {0}", aChild.Name);
                    }
                    if (aChild.NodeType == XmlNodeType.Text)
                    {
                        logger.Info("Node type is Text.");
                        aReturn = false;
                        break;
                    }
                    logger.Info("Node type is NOT Text.");
                    // Recursion stops at the first descendant that holds text, so a single filled
                    // field makes the whole row non-empty.
                    aReturn = IsEmpty(theNode.ChildNodes[i]);
                    if (!aReturn)
                    {
                        logger.Info("Node is not empty.  Breaking.");
                        break;
                    }
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Return: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Runs a filter expression against a SharePoint list and returns one Hashtable per
        /// matching item, keyed by the selected column names without brackets and holding string
        /// values. While elevated, it opens the site by URL, looks up the list by name, builds a
        /// title-to-EvalSPField map for the Evaluator, converts the query to CAML and runs it.
        /// Missing values become empty strings; user-field values have their ID part stripped and a
        /// leading "string;#" is removed.
        /// </summary>
        public static ArrayList QuerySharePointList(string theSourceSite,
            string theSourceList,
            string theQuery,
            string theSelection)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source Site: {0}", theSourceSite);
                logger.Debug("Source List: {0}", theSourceList);
                logger.Debug("Query: {0}", theQuery);
                logger.Debug("Selection: {0}", theSelection);
            }
            // The evaluator is created before elevation with the source site's date-time settings,
            // so GenerateCAML formats dates for that site.
            SVDateTime aSVDateTime = new SVDateTime(theSourceSite);
            Evaluator eval = new Evaluator(aSVDateTime);
            
            ArrayList aReturn = new ArrayList();
            Hashtable aEvalFieldsCollection = new Hashtable();
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to open the site '{0}'.", theSourceSite);
                }
                {
                    SiteWebPair aPair = SVCoreUtility.GetSiteWebPair(theSourceSite);
                    using (aPair)
                    {
                        SPSite aSite = aPair.Site;
                        
                        SPWeb aWeb = aPair.Web;

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to get the list '{0}'.", theSourceList);
                        }
                        SPList aList = aWeb.Lists[theSourceList];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("'{0}' schema: {1}", theSourceList, aList.SchemaXml);
                        }
                        logger.Info("About to process the SPFields.");
                        Hashtable aLookupHashtable = new Hashtable();
                        foreach (SPField aField in aList.Fields)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Field Name: {0}", aField.Title);
                            }
                            // User-type columns are remembered by internal name so their values
                            // can be passed through StripId when the selected columns are read
                            // below.
                            if (aField.Type == SPFieldType.User)
                            {
                                aLookupHashtable[aField.InternalName] = true;
                            }
                            logger.Info("About to get the type.");
                            Type aFieldType = SVUtility.GetTypeFromFieldType(aField.Type);
                            logger.Info("Got the type.");
                            // Only fields whose SharePoint type maps to a .NET type are made
                            // available to the evaluator, keyed by display title.
                            if (aFieldType != null)
                            {
                                logger.Info("Type is non-null.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Type: {0}", aFieldType.ToString());
                                }
                                aEvalFieldsCollection[aField.Title] = new EvalSPField(aFieldType, aField.InternalName);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("aEvalFieldsCollection[{0}] = {1}", aField.Title, aEvalFieldsCollection[aField.Title]);
                                }
                            }
                        }
                        logger.Info("Processed the SPFields.");

                        logger.Info("About to create the CAML.");
                        string aCAML = SVUtility.SafeToString(eval.GenerateCAML(theQuery, aEvalFieldsCollection));
                        logger.Info("Created the CAML.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("CAML: {0}", aCAML);
                        }
                        SPQuery aSPQuery = new SPQuery();
                        aSPQuery.Query = aCAML;
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Query: {0}", aSPQuery.Query);
                        }
                        SPListItemCollection aCollection = aList.GetItems(aSPQuery);
                        logger.Info("Queried the SPList.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Queried collection size: {0}", aCollection.Count);
                        }
                        // The selection is a comma-separated column list, trimmed per entry; each
                        // entry may be bracketed, as in "[Title], [Assigned To]".
                        string[] aSelectArray = theSelection.Split(',');
                        aSelectArray = SVCoreUtility.TrimStrings(aSelectArray);
                        foreach (SPListItem aItem in aCollection)
                        {
                            Hashtable aHashtable = new Hashtable();
                            foreach (string aColumn in aSelectArray)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("About to process column: {0}", aColumn);
                                }
                                // The stripped name is used both for the field lookup and as the
                                // key in the result, so callers read "Title" rather than
                                // "[Title]".
                                string aSanitizedColumn = StripBrackets(aColumn);
                                string aNameColumn = String.Empty;
                                SPField aField = aList.Fields.GetField(aSanitizedColumn);
                                if (aField != null)
                                {
                                    aNameColumn = aField.InternalName;
                                }
                                if (aItem[aNameColumn] != null)
                                {
                                    aHashtable[aSanitizedColumn] = aItem[aNameColumn].ToString();
                                    if (aLookupHashtable[aNameColumn] != null)
                                    {
                                        aHashtable[aSanitizedColumn] = SVUtility.StripId((string)aHashtable[aSanitizedColumn]);
                                    }
                                    // A value whose text starts with the "string;#" marker has
                                    // that marker removed wherever it occurs, leaving only the
                                    // plain text.
                                    if (((string)aHashtable[aSanitizedColumn]).StartsWith("string;#"))
                                    {
                                        aHashtable[aSanitizedColumn] = ((string)aHashtable[aSanitizedColumn]).Replace("string;#", "");
                                    }
                                }
                                else
                                {
                                    aHashtable[aSanitizedColumn] = String.Empty;
                                }
                            }
                            aReturn.Add(aHashtable);
                        }
                    }
                }
            });
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Expands "@[name]" tokens for CAML into one output string per row of a repeating section.
        /// Each token's values come from getVariables; the output count is the largest value count
        /// seen, and a token with fewer values repeats its last one. With a=[x,y] and b=[z], "@[a]
        /// and @[b]" yields "\"x\" and \"z\"" and "\"y\" and \"z\"". With no tokens, a one-element
        /// array holding the input is returned.
        /// </summary>
        public static string[] ReplaceVariablesUsingRepeatingSectionsForCaml(string theString,
            IWFVariables theVariables,
            bool escapeSql)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source String: {0}", theString);
            }
            string[] aReturn = new string[0];
            Hashtable aVariableToValuesHashtable = new Hashtable();
            int aMaxIndex = 1;
            bool aInconsistent = false;
            int aBeginIndex = theString.IndexOf("@[");
            if (aBeginIndex != -1)
            {
                int aEndIndex = theString.IndexOf("]", aBeginIndex);
                while (aBeginIndex != -1 && aEndIndex != -1)
                {
                    // The key is the bracketed part without the '@': for "@[a]" at index 5, the
                    // substring starts at 6 and runs to the ']', giving "[a]"; the replacement
                    // below adds the '@' back.
                    string aWorkString = theString.Substring(aBeginIndex + 1, aEndIndex - aBeginIndex);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Variable: {0}", aWorkString);
                    }
                    try
                    {
                        string aVariableName = FormUtility.StripBrackets(aWorkString);
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to get values for the variable '{0}'.", aVariableName);
                        }
                        object[] aValues = theVariables.getVariables(aVariableName);
                        if (aValues != null && aValues.Length > 0)
                        {
                            // Consistency rule: once some variable has more than one value,
                            // another multi-valued variable must have the same count. Counts 2 and
                            // 3 throw, while a single value never conflicts.
                            if (aValues.Length > 1 && aMaxIndex > 1 && aMaxIndex != aValues.Length)
                            {
                                aInconsistent = true;
                                // This exception is raised inside the try, so aInconsistent lets
                                // the catch tell it apart from lookup failures; it is rethrown,
                                // while other errors are logged and leave the token unreplaced.
                                throw new Exception(String.Format(rm.GetString("Form.FormUtility.MultipleRepeatingSectionReference"), theString));
                            }
                            aMaxIndex = Math.Max(aMaxIndex, aValues.Length);
                            string[] aStringValues = new string[aValues.Length];
                            for (int i = 0; i < aValues.Length; i++)
                            {
                                // A null value leaves a null entry, which the quoting
                                // concatenation below turns into an empty quoted string "".
                                if (aValues[i] != null)
                                {
                                    string aValueString = aValues[i].ToString();
                                    if (escapeSql)
                                    {
                                        // Doubles single quotes for SQL-style text: O'Brien
                                        // becomes O''Brien.
                                        aValueString = aValueString.Replace("'", "''");
                                    }
                                    aStringValues[i] = aValueString;
                                }
                            }
                            aVariableToValuesHashtable[aWorkString] = aStringValues;
                        }
                    }
                    catch (Exception aException)
                    {
                        if (aInconsistent)
                        {
                            throw;
                        }
                        logger.Warn("Exception thrown (continuing): {0}", aException.ToString());
                    }
                    // The scan resumes at the closing bracket, so nested or overlapping brackets
                    // are not handled as separate tokens.
                    aBeginIndex = theString.IndexOf("@[", aEndIndex);
                    if (aBeginIndex != -1)
                    {
                        aEndIndex = theString.IndexOf("]", aBeginIndex);
                    }
                }
            }
            aReturn = new string[aMaxIndex];
            for (int aIndex = 0; aIndex < aMaxIndex; aIndex++)
            {
                string aString = theString;
                foreach (string key in aVariableToValuesHashtable.Keys)
                {
                    string[] aValues = (string[])aVariableToValuesHashtable[key];
                    if (aValues.Length > 0)
                    {
                        // Clamping to the last index lets shorter value lists, including single
                        // values, fill every output row.
                        int aMin = Math.Min(aValues.Length - 1, aIndex);
                        string aValue = aValues[aMin];
                        aString = aString.Replace("@" + key, "\"" + aValue + "\"");
                    }
                }
                aReturn[aIndex] = aString;
            }
            if (logger.IsDebugEnabled)
            {
                for (int i = 0; i < aReturn.Length; i++)
                {
                    logger.Debug("Return value {0}: {1}", i, aReturn[i]);
                }
            }
            trace_logger.Exiting();
            return aReturn;
        }
        
        public static string[] ReplaceVariablesUsingRepeatingSections(string theString,
            IWFVariables theVariables,
            bool escapeSql)
        {
            // Same row-expansion scheme as the CAML variant, but every "[...]" token is treated as
            // a variable, not only those after '@'. When the string contains "@[" anywhere, every
            // value is wrapped in double quotes, even for plain "[b]" tokens. The replacement key
            // is the bracketed token itself, so any character before '[' remains in the output.
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Source String: {0}", theString);
            }
            string[] aReturn = new string[0];
            bool aContainsAt = false;
            if (theString.IndexOf("@[") >= 0)
            {
                aContainsAt = true;
            }
            Hashtable aVariableToValuesHashtable = new Hashtable();
            int aBeginIndex = theString.IndexOf("[");
            int aEndIndex = theString.IndexOf("]");
            int aMaxIndex = 1;
            bool aInconsistent = false;
            while (aBeginIndex != -1 && aEndIndex != -1)
            {
                // The key includes both brackets: "[Title]" is looked up as Title and later
                // replaced as the whole "[Title]" text.
                string aWorkString = theString.Substring(aBeginIndex, aEndIndex - aBeginIndex + 1);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Variable: {0}", aWorkString);
                }
                try
                {
                    string aVariableName = FormUtility.StripBrackets(aWorkString);
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("About to get values for the variable '{0}'.", aVariableName);
                    }
                    object[] aValues = theVariables.getVariables(aVariableName);
                    if (aValues != null && aValues.Length > 0)
                    {
                        logger.Info("Getting variables returned a value.");
                        // Same consistency rule as the CAML variant: two multi-valued variables
                        // with different counts abort the expansion.
                        if (aValues.Length > 1 && aMaxIndex > 1 && aMaxIndex != aValues.Length)
                        {
                            aInconsistent = true;
                            throw new Exception(String.Format(rm.GetString("Form.FormUtility.MultipleRepeatingSectionReference"), theString));
                        }
                        aMaxIndex = Math.Max(aMaxIndex, aValues.Length);
                        string[] aStringValues = new string[aValues.Length];
                        for (int i = 0; i < aValues.Length; i++)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Processing index: {0}", i);
                            }
                            if (aValues[i] != null)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Variable value: {0}", aValues[i]);
                                }
                                string aValueString = aValues[i].ToString();
                                if (escapeSql)
                                {
                                    aValueString = aValueString.Replace("'", "''");
                                }
                                if (aContainsAt)
                                {
                                    // Quoting happens here, when the values are stored, not at
                                    // replacement time, so every row of the output uses the same
                                    // quoted form.
                                    aStringValues[i] = "\"" + aValueString + "\"";
                                }
                                else
                                {
                                    aStringValues[i] = aValueString;
                                }
                            }
                        }
                        aVariableToValuesHashtable[aWorkString] = aStringValues;
                    }
                }
                catch (Exception aException)
                {
                    if (aInconsistent)
                    {
                        throw;
                    }
                    logger.Warn("Exception thrown (continuing): {0}", aException.ToString());
                }
                // Text in brackets that is not a variable (for example an XPath predicate) is
                // simply left alone when getVariables throws or returns nothing, since the catch
                // logs and continues.
                aBeginIndex = theString.IndexOf("[", aEndIndex);
                if (aBeginIndex != -1)
                {
                    aEndIndex = theString.IndexOf("]", aBeginIndex);
                }
            }
            aReturn = new string[aMaxIndex];
            for (int aIndex = 0; aIndex < aMaxIndex; aIndex++)
            {
                string aString = theString;
                foreach (string key in aVariableToValuesHashtable.Keys)
                {
                    string[] aValues = (string[])aVariableToValuesHashtable[key];
                    if (aValues.Length > 0)
                    {
                        int aMin = Math.Min(aValues.Length - 1, aIndex);
                        string aValue = aValues[aMin];
                        aString = aString.Replace(key, aValue);
                    }
                }
                aReturn[aIndex] = aString;
            }
            if (logger.IsDebugEnabled)
            {
                for (int i = 0; i < aReturn.Length; i++)
                {
                    logger.Debug("Return value {0}: {1}", i, aReturn[i]);
                }
            }
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Replaces bracketed variable references with their values.
        /// </summary>
        /// <param name="escapeSql">Whether the "'" character will be escaped.</param>
        public static string ReplaceVariables(string theString,
            IWFVariables theVariables,
            bool escapeSql)
        {
            // Single-valued variant of the same expansion: the value comes from getVariable and is
            // cast to string, so a non-string value throws InvalidCastException, which is caught
            // and leaves the token unchanged. Example with escapeSql: "Name = '[Title]'" and Title
            // "O'Neil" gives "Name = 'O''Neil'".
            bool aContainsAt = false;
            if (theString.IndexOf("@[") >= 0)
            {
                aContainsAt = true;
            }
            // Holds old-token/new-value pairs in alternating slots; replacements run only after
            // the scan so the scan's indexes into the original string stay valid.
            ArrayList aArrayList = new ArrayList();
            int aBeginIndex = theString.IndexOf("[");
            int aEndIndex = theString.IndexOf("]");
            while (aBeginIndex != -1 &&
                aEndIndex != -1)
            {
                string aWorkString = theString.Substring(aBeginIndex, aEndIndex - aBeginIndex + 1);
                try
                {
                    string aVariableName = FormUtility.StripBrackets(aWorkString);
                    string aValue = (string)theVariables.getVariable(aVariableName);
                    if (aValue != null)
                    {
                        if (escapeSql)
                        {
                            aValue = aValue.Replace("'", "''");
                        }
                        aArrayList.Add(aWorkString);
                        if (aContainsAt)
                        {
                            aArrayList.Add("\"" + aValue + "\"");
                        }
                        else
                        {
                            aArrayList.Add(aValue);
                        }
                    }
                }
                catch (Exception aException)
                {
                    logger.Warn("Exception thrown (continuing): {0}", aException.ToString());
                }
                aBeginIndex = theString.IndexOf("[", aEndIndex);
                if (aBeginIndex != -1)
                {
                    aEndIndex = theString.IndexOf("]", aBeginIndex);
                }
            }
            for (int i = 0, c = aArrayList.Count; i < c; i += 2)
            {
                string aOldValue = (string)aArrayList[i];
                string aNewValue = (string)aArrayList[i + 1];
                // String.Replace changes every occurrence, so a token that appears twice is
                // replaced in one pass, and its later duplicate pair finds nothing left to change.
                theString = theString.Replace(aOldValue, aNewValue);
            }
            return theString;
        }

        /// <summary>
        /// Variant that can first reset the target repeating section. Rows are lists of {XPath,
        /// value} string pairs; the first row's XPaths decide which section is used, and all of
        /// them must resolve to the same section or an exception is thrown. With clearRows set,
        /// every sibling after the section's first node is removed and that node's text is cleared,
        /// leaving one empty row for the main overload to fill.
        /// </summary>
        public static void InsertFormValues(XmlDocument theXmlDocument,
            XmlNamespaceManager theNamespaceManager,
            FormZombie fz,
            ArrayList theRows,
            bool clearRows)
        {
            trace_logger.Entering();
            if (clearRows && theRows.Count > 0)
            {
                ArrayList aIndexedRepeatingSectionList = new ArrayList();
                ArrayList aUnindexedRepeatingSectionList = new ArrayList();
                ArrayList aValues = (ArrayList)theRows[0];
                // Only the first row is inspected to find the section; later rows are assumed to
                // address the same one.
                foreach (string[] aValue in aValues)
                {
                    UpdateRepeatingSectionsList(theXmlDocument, theNamespaceManager, fz, aIndexedRepeatingSectionList, aUnindexedRepeatingSectionList, aValue[0]);
                }
                for (int i = 0, c = aUnindexedRepeatingSectionList.Count; i < (c - 1); i++)
                {
                    if (aUnindexedRepeatingSectionList[i] != aUnindexedRepeatingSectionList[i + 1])
                    {
                        throw new Exception(String.Format(rm.GetString("Form.FormUtility.InconsistentRepeatingSectionsReference"),
                            aUnindexedRepeatingSectionList[i],
                            aUnindexedRepeatingSectionList[i + 1]));
                    }
                }

                if (aIndexedRepeatingSectionList.Count > 0)
                {
                    // Process only one repeating section
                    string aRepeatingSection = (string)aIndexedRepeatingSectionList[0];
                    XmlNode aRepeatingNode = theXmlDocument.SelectSingleNode(aRepeatingSection, theNamespaceManager);
                    if (aRepeatingNode != null)
                    {
                        // Every later sibling is removed, whatever its element name, so the
                        // section node should be the first of its repeated run under its parent.
                        while (aRepeatingNode.NextSibling != null)
                        {
                            aRepeatingNode.NextSibling.ParentNode.RemoveChild(aRepeatingNode.NextSibling);
                        }
                        ClearText(aRepeatingNode);
                    }
                }
            }
            InsertFormValues(theXmlDocument, theNamespaceManager, fz, theRows);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Writes each row into the repeating section found from the first row's XPaths. For each
        /// row, it goes to the section's last sibling: if that sibling holds text, a text-cleared
        /// deep clone is appended as a new row; if it is empty, it is reused. Each value is then
        /// written into that row by field name, falling back to the full XPath in the document.
        /// With no repeating section, every row writes through the full XPaths, so later rows
        /// overwrite earlier ones.
        /// </summary>
        public static void InsertFormValues(XmlDocument theXmlDocument,
            XmlNamespaceManager theNamespaceManager,
            FormZombie fz,
            ArrayList theRows)
        {
            trace_logger.Entering();
            if (theRows.Count > 0)
            {
                logger.Info("Row count is greater than 0.");
                ArrayList aUnindexedRepeatingSectionList = new ArrayList();
                ArrayList aIndexedRepeatingSectionList = new ArrayList();
                ArrayList aValues = (ArrayList)theRows[0];
                foreach (string[] aValue in aValues)
                {
                    UpdateRepeatingSectionsList(theXmlDocument, theNamespaceManager, fz, aIndexedRepeatingSectionList, aUnindexedRepeatingSectionList, aValue[0]);
                }
                for (int i = 0, c = aUnindexedRepeatingSectionList.Count; i < (c - 1); i++)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("Repeating Section: {0}", aUnindexedRepeatingSectionList[i]);
                    }
                    if (aUnindexedRepeatingSectionList[i] != aUnindexedRepeatingSectionList[i + 1])
                    {
                        throw new Exception(String.Format(rm.GetString("Form.FormUtility.InconsistentRepeatingSectionsReference"),
                            aUnindexedRepeatingSectionList[i],
                            aUnindexedRepeatingSectionList[i + 1]));
                    }
                }

                XmlNode aRepeatingNode = null;
                XmlNode aParentNode = null;
                XmlNode aLastNode = null;
                for (int i = 0, c = theRows.Count; i < c; i++)
                {
                    aValues = (ArrayList)theRows[i];
                    if (aIndexedRepeatingSectionList.Count > 0)
                    {
                        logger.Info("Repeating section count is greater than 0.");
                        // Process only one repeating section
                        string aRepeatingSection = (string)aIndexedRepeatingSectionList[0];
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Repeating Section: {0}", aRepeatingSection);
                        }
                        // The section is re-selected for every row, and the last sibling is found
                        // again, so rows appended in earlier rounds are seen as the current end.
                        aRepeatingNode = theXmlDocument.SelectSingleNode(aRepeatingSection, theNamespaceManager);
                        if (aRepeatingNode != null)
                        {
                            logger.Info("The repeating XML node is non-null.");
                            aParentNode = aRepeatingNode.ParentNode;

                            XmlNode aLastSibling = aRepeatingNode;
                            while (aLastSibling.NextSibling != null)
                            {
                                aLastSibling = aLastSibling.NextSibling;
                            }
                            // Cloning the last non-empty row keeps its structure, including nested
                            // groups and attributes; ClearText then removes only its text, so
                            // attribute values from the copied row remain.
                            if (!IsEmpty(aLastSibling))
                            {
                                logger.Info("Last node is not empty.");
                                logger.Info("About to clone the last row.");
                                aLastNode = aLastSibling.CloneNode(true);
                                logger.Info("Cloned the last row.");

                                logger.Info("About to clear the last row.");
                                ClearText(aLastNode);
                                logger.Info("Cleared the last row.");

                                logger.Info("About to append the last row.");
                                aParentNode.AppendChild(aLastNode);
                                logger.Info("Appended the last row.");
                            }
                            else
                            {
                                // An empty trailing row, such as the one left by the clearRows
                                // variant, is filled instead of appending another, so two rows
                                // after a reset give one reused row plus one new row.
                                aLastNode = aLastSibling;
                            }
                        }
                    }
                    foreach (string[] aValuePair in aValues)
                    {
                        string aXPath = aValuePair[0];
                        string aInnerText = aValuePair[1];

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("XPath: {0}", aXPath);
                            logger.Debug("Value: {0}", aInnerText);
                        }

                        XmlNode aNode = null;
                        if (aLastNode != null)
                        {
                            logger.Info("Target XML node is non-null.");
                            // Only the last step of the XPath is used, and FindNode searches
                            // outward from the current row, so the field is found within the
                            // current row even when the XPath carries another row's index.
                            aNode = FindNode(aLastNode, theNamespaceManager, GetField(aXPath));
                        }
                        // The form schemas might still be the same but the materialized XPaths that
                        // are desirable might still not be unequal.  In that case, we need to 
                        // use the XPath verbatim.
                        if (aNode == null)
                        {
                            logger.Info("Node is null.  Trying the non-stripped XPath.");
                            // The verbatim XPath is used when the row lookup finds nothing or no
                            // row exists; with positional predicates it may address a row other
                            // than the current one.
                            aNode = theXmlDocument.SelectSingleNode(aXPath, theNamespaceManager);
                        }
                        if (aNode != null)
                        {
                            logger.Info("Node is non-null.  About to set value.");
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Target XPath: {0}", GetXPath(aNode, true));
                                logger.Debug("Value: {0}", aInnerText);
                            }
                            // Setting InnerText replaces all child content of the node, child
                            // elements included, with a single text node.
                            aNode.InnerText = aInnerText;
                        }
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Builds a reference string "siteId;webId;templateItemId;version" while elevated, where
        /// the template is "&lt;list title&gt;.xsn" in the forms library. The version is the
        /// template file's UIVersion when the latest is requested, otherwise the item's stored
        /// SVVersion. The result goes into a one-element array that the delegate fills. Exceptions
        /// are not caught here.
        /// </summary>
        public static string GetFormReference(SPListItem theListItem, bool useLatestVersion)
        {
            string[] aReturn = new string[]{ null };
            SPSecurity.CodeToRunElevated aDelegate = new SPSecurity.CodeToRunElevated(delegate()
            {
                {
                    SiteWebPair aPair = SVCoreUtility.GetSiteWebPair(theListItem.ParentList.ParentWeb.Site.ID, theListItem.ParentList.ParentWeb.ID);
                    using (aPair)
                    {
                        SPSite aSite = aPair.Site;
                        SPWeb aWeb = aPair.Web;

                        string aFileName = theListItem.ParentList.Title + ".xsn";
                        SPFile aFile = aWeb.GetFile(SVConstants.FORMSLIBRARY_NAME + "/" + aFileName);
                        aReturn[0] = aSite.ID.ToString() + ";" + aWeb.ID.ToString() + ";" + aFile.Item.ID + ";";
                        if (useLatestVersion)
                        {
                            aReturn[0] += aFile.UIVersion;
                        }
                        else
                        {
                            aReturn[0] += theListItem["SVVersion"].ToString();
                        }
                    }
                }
            });
            SVCore.SVCoreUtility.RunWithElevatedPrivileges(aDelegate);
            return aReturn[0];
        }

        /// <summary>
        /// Records the unindexed XPath of the node and each descendant element as Hashtable keys,
        /// so repeated rows collapse to a single key and only the distinct shape of the tree
        /// remains.
        /// </summary>
        static void GetXPaths(XmlNode theNode, Hashtable theHashtable)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Getting XPaths at node: {0}", theNode.Name);
            }
            theHashtable[GetXPath(theNode, false)] = 1;
            foreach (XmlNode aChild in theNode.ChildNodes)
            {
                if (aChild is XmlElement)
                {
                    GetXPaths(aChild, theHashtable);
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Treats two documents as having the same schema when their sets of unindexed element
        /// paths have the same size and every path from each document selects a node in the other.
        /// Text, attributes and row counts are ignored: a document with three rows of a section
        /// equals one with a single row.
        /// </summary>
        public static bool AreSchemasEqual(XmlDocument theXmlDocument1, XmlDocument theXmlDocument2)
        {
            trace_logger.Entering();
            bool aReturn = false;
            Hashtable aXPathHashtable1 = new Hashtable();
            Hashtable aXPathHashtable2 = new Hashtable();
            GetXPaths(theXmlDocument1.DocumentElement, aXPathHashtable1);
            GetXPaths(theXmlDocument2.DocumentElement, aXPathHashtable2);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("XPath 1 count: {0}", aXPathHashtable1.Count);
                logger.Debug("XPath 2 count: {0}", aXPathHashtable2.Count);
            }
            // Equal counts are checked first; different counts return false without any XPath
            // selection.
            if (aXPathHashtable1.Count == aXPathHashtable2.Count)
            {
                aReturn = true;
                XmlNamespaceManager aNamespaceManager1 = LoadXmlNamespace(theXmlDocument1);
                XmlNamespaceManager aNamespaceManager2 = LoadXmlNamespace(theXmlDocument2);
                foreach (string key in aXPathHashtable1.Keys)
                {
                    XmlNode aTestNode = theXmlDocument2.SelectSingleNode(key, aNamespaceManager2);
                    if (aTestNode == null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Could not find node with XPath '{0}'.", key);
                        }
                        aReturn = false;
                        break;
                    }
                }
                foreach (string key in aXPathHashtable2.Keys)
                {
                    XmlNode aTestNode = theXmlDocument1.SelectSingleNode(key, aNamespaceManager1);
                    if (aTestNode == null)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Could not find node with XPath '{0}'.", key);
                        }
                        aReturn = false;
                        break;
                    }
                }
            }
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Returning: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        public static string GetFormZombieFileName(string theFormReference, string theViewName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormReference '{0}'.", theFormReference);
                logger.Debug("ViewName '{0}'.", theViewName);
            }
            string aReturn = FormUtility.FormZombieFileName(FormUtility.GetFormCacheDirectory(theFormReference), theViewName);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Resolves the cache directory for a configuration context and form identifier, then
        /// appends the view file name; the directory overload loads the configuration itself.
        /// </summary>
        public static string GetFormZombieFileName(SVConfigurationContext theConfigurationContext, FormIdentifier theFormId, string theViewName)
        {
            trace_logger.Entering();
            logger.Info("Loading configuration");
            IConfigurationFactory aFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration aConfiguration = aFactory.GetConfiguration(theConfigurationContext);
            logger.Info("Configuration loaded");
            string aReturn = FormUtility.FormZombieFileName(FormUtility.GetFormCacheDirectory(theConfigurationContext, theFormId), theViewName);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Parses the reference into a FormIdentifier and uses the already-loaded configuration and
        /// regional settings, so no configuration factory lookup happens on this path.
        /// </summary>
        public static string GetFormZombieFileName(IConfiguration theConfiguration,
            string theFormReference, SPRegionalSettings theRegionalSettings, string theViewName)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormReference: {0}", theFormReference);
            }
            FormIdentifier aFormId = new FormIdentifier(theFormReference);
            string aReturn = FormUtility.FormZombieFileName(
                FormUtility.GetFormCacheDirectory(theConfiguration, aFormId, theRegionalSettings),
                theViewName);
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Inserts a backslash only when neither side supplies one, then appends ".fz":
        /// "…\form\1033\x\" plus "Main" gives "…\form\1033\x\Main.fz". If both sides carry a
        /// backslash, the result contains a doubled one.
        /// </summary>
        public static string FormZombieFileName(string theFormCacheDirectory, string theViewName)
        {
            trace_logger.Entering();
            if (!theFormCacheDirectory.EndsWith("\\") &&
                !theViewName.StartsWith("\\"))
            {
                theFormCacheDirectory += "\\";
            }
            string aReturn = theFormCacheDirectory + theViewName + FormZombieFileExtension;
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormZombieFileName: {0}", aReturn);
            }
            trace_logger.Exiting();
            return aReturn;
        }

        public static string GetFormCacheDirectory(string theFormReference)
        {
            trace_logger.Entering();
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormReference: {0}", theFormReference);
            }
            // The reference string is parsed into a FormIdentifier, whose site and web GUID
            // strings build the configuration context; a malformed GUID makes the Guid constructor
            // throw.
            FormIdentifier aFormId = new FormIdentifier(theFormReference);
            logger.Info("Loading configuration context");
            IConfigurationFactory aFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            SVConfigurationContext aConfigurationContext = new SVConfigurationContext(new Guid(aFormId.SiteGuid), new Guid(aFormId.WebGuid));
            logger.Info("Configuration context loaded");
            string aReturn = FormUtility.GetFormCacheDirectory(aConfigurationContext, aFormId);
            trace_logger.Exiting();
            return aReturn;
        }

        public static string GetFormCacheDirectory(SVConfigurationContext theConfigurationContext, FormIdentifier theFormId)
        {
            trace_logger.Entering();
            logger.Info("Loading configuration");
            IConfigurationFactory aFactory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
            IConfiguration aConfiguration = aFactory.GetConfiguration(theConfigurationContext);
            logger.Info("Configuration loaded");
            // The locale comes from the context's regional settings, so the same form can have
            // separate cache directories per locale.
            string aReturn = FormUtility.GetFormCacheDirectory(aConfiguration, theFormId, theConfigurationContext.svDT.RegionalSettings);
            trace_logger.Exiting();
            return aReturn;
        }

        // This method is exposed for performance when a process wants to cache the "TempDirectory" configuration.
        public static string GetFormCacheDirectory(IConfiguration theConfiguration,
            FormIdentifier theFormId,
            SPRegionalSettings theRegionalSettings)
        {
            trace_logger.Entering();
            // Reads the configured temp root or a built-in default, then normalizes it: doubled
            // backslashes are collapsed repeatedly, forward slashes become backslashes, and a
            // trailing backslash is ensured. The form subdirectory, locale ID and the identifier's
            // file-system path follow. For example, "D:/data//tmp" becomes
            // "D:\data\tmp\form\1033\<form path>\".
            string path = theConfiguration.GetValue("TempDirectory", @"\Program Files\ZenteVex\temp");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("TempDirectory: {0}", path);
            }
            while (path.IndexOf(@"\\") != -1)
            {
                path = path.Replace(@"\\", @"\");
            }
            while (path.IndexOf("/") != -1)
            {
                path = path.Replace("/", @"\");
            }
            if (!path.EndsWith(@"\"))
            {
                path += @"\";
            }
            path += theFormSubirectory;
            // Without regional settings the locale segment is "0", which keeps the path shape
            // fixed.
            uint aLocaleId = 0;
            if (theRegionalSettings != null)
            {
                aLocaleId = theRegionalSettings.LocaleId;
                logger.Info("LocaleId: {0}", aLocaleId);
            }
            path = path + aLocaleId.ToString() + @"\";
            path = path + theFormId.GetFileSystemPath() + @"\";
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormCacheDirectory: {0}", path);
            }
            trace_logger.Exiting();
            return path;
        }

        /// <summary>
        /// Reads four optional keys, PublicTempDirectory1 through PublicTempDirectory4, into slots
        /// 0 to 3. An unset key leaves an empty string in its slot, and a set key becomes that root
        /// plus "form\" and the form's path, so the array always has four entries.
        /// </summary>
        public static string[] GetFormPublicTempDirectoryExtended(IConfiguration theConfiguration, FormIdentifier theFormId)
        {
            trace_logger.Entering();
            string[] aReturn = new string[4];
            for (int i = 1; i <= 4; i++)
            {
                string path = theConfiguration.GetValue(String.Format("PublicTempDirectory{0}", i), String.Empty);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("PublicTempDirectory{0}: {1}", i, path);
                }
                aReturn[i - 1] = (path == String.Empty ? String.Empty : FormUtility.GetFormPublicTempDirectory(path, theFormId));
            }
            trace_logger.Exiting();
            return aReturn;
        }

        public static string GetFormPublicTempDirectory(IConfiguration theConfiguration, FormIdentifier theFormId)
        {
            trace_logger.Entering();
            // A single configured public root, with a built-in default when the key is missing.
            string path = theConfiguration.GetValue("PublicTempDirectory", @"\Inetpub\wwwroot\zentevex");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PublicTempDirectory: {0}", path);
            }
            string aReturn = FormUtility.GetFormPublicTempDirectory(path, theFormId);
            trace_logger.Exiting();
            return aReturn;
        }

        public static string GetFormPublicTempDirectory(string thePublicTempDirectory, FormIdentifier theFormId)
        {
            trace_logger.Entering();
            string aReturn = FormUtility.GetFormPublicTempDirectory(thePublicTempDirectory, theFormId.GetFileSystemPath());
            trace_logger.Exiting();
            return aReturn;
        }

        /// <summary>
        /// Ensures one trailing backslash on the root and appends "form\", the file-system path and
        /// a backslash: "C:\pub" and "a\b" give "C:\pub\form\a\b\". Unlike the cache directory,
        /// slashes and doubled backslashes are not normalized here.
        /// </summary>
        public static string GetFormPublicTempDirectory(string thePublicTempDirectory, string FileSystemPath)
        {
            trace_logger.Entering();
            if (!thePublicTempDirectory.EndsWith(@"\"))
            {
                thePublicTempDirectory += @"\";
            }
            thePublicTempDirectory += theFormSubirectory + FileSystemPath + @"\";
            if (logger.IsDebugEnabled)
            {
                logger.Debug("FormPublicTempDirectory: {0}", thePublicTempDirectory);
            }
            trace_logger.Exiting();
            return thePublicTempDirectory;
        }

        public static string GetTempDirectoryServerRelativeUrl(IConfiguration theConfiguration, FormIdentifier theFormId)
        {
            trace_logger.Entering();
            // Builds the URL counterpart of the public temp directory: the configured
            // server-relative root (with a default), a trailing "/", "form/", the identifier's URL
            // path and a final "/". For example, "/x" gives "/x/form/<url path>/".
            string aTempDirectoryServerRelativeUrl = theConfiguration.GetValue("TempDirectoryServerRelativeUrl", "/zentevex");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("TempDirectoryServerRelativeUrl: {0}", aTempDirectoryServerRelativeUrl);
            }
            if (!aTempDirectoryServerRelativeUrl.EndsWith("/"))
            {
                aTempDirectoryServerRelativeUrl += "/";
            }
            aTempDirectoryServerRelativeUrl += "form/";
            aTempDirectoryServerRelativeUrl += theFormId.GetUrlPath() + "/";
            if (logger.IsDebugEnabled)
            {
                logger.Debug("TempDirectoryServerRelativeUrl: {0}", aTempDirectoryServerRelativeUrl);
            }
            trace_logger.Exiting();
            return aTempDirectoryServerRelativeUrl;
        }
    }
}

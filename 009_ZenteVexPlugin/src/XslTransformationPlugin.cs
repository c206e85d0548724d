/*
 * Runs an XSL transformation over a SharePoint list item's XML and stores the result in a file, a
 * list column, or both. ValidateArguments checks the parsed arguments before anything is read.
 * OnWorkFlowEvent then, under elevated privileges, loads the stylesheet text from a document
 * library and copies it to a temporary file. It transforms either the item's own XML or the XML
 * held in a named column. The output gets an XML declaration unless it already starts with one or
 * omitxmldeclaration is affirmative; a missing or empty stylesheet only logs a warning.
 */
using System;
using System.Reflection;
using System.IO;
using System.Collections;
using Microsoft.SharePoint;
using ZenteVex.PluginHelper;
using ZenteVex.WorkFlow;
using ZenteVex.SVCore;

namespace ZenteVex.Plugin
{
    public class XslTransformationPlugin : PluginCommon, IWFPluginAction
    {

        #region Private Elements.

        /// <summary>
        /// Throws when both file and column are null or empty, since the result would have nowhere
        /// to go; either one or both may be given. The four stylesheet and source arguments are
        /// then each checked through ValidateRequiredArgument.
        /// </summary>
        private void ValidateArguments(Hashtable theArgumentsHashtable)
        {
            // We must have either a file, a column, or both.
            if ((theArgumentsHashtable["file"] == null) || (((String)theArgumentsHashtable["file"]).Length == 0))
            {
                if ((theArgumentsHashtable["column"] == null) || (((String)theArgumentsHashtable["column"]).Length == 0))
                {
                    // The message text comes from the
                    // Plugin.XslTransformationPlugin.InvalidParameters resource.
                    throw new Exception(rm.GetString("Plugin.XslTransformationPlugin.InvalidParameters"));
                }
            }
            ValidateRequiredArgument(theArgumentsHashtable, "xmlcolumn");
            ValidateRequiredArgument(theArgumentsHashtable, "xslsite");
            ValidateRequiredArgument(theArgumentsHashtable, "xsldocumentlibrary");
            ValidateRequiredArgument(theArgumentsHashtable, "xslfile");
        }
        #endregion

        #region IWFPluginAction Members

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            // The item context is logged only when debug logging is enabled.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + relativeURL);
                logger.Debug("Host: " + hostName);
                logger.Debug("Web Guid: " + webId);
                logger.Debug("List Name: " + listName);
                logger.Debug("List Guid: " + listId);
                logger.Debug("Item Id: " + itemId);
            }
            // Get all the passed informaiton.
            Hashtable arguments = ParseArguments(this.arguments, true);
            // Validation runs before any argument is used, so a missing destination fails before
            // SharePoint is touched.
            ValidateArguments(arguments);
            String file = (String)arguments["file"];
            String column = (String)arguments["column"];
            String xmlColumn = (String)arguments["xmlcolumn"];
            String xslSite = (String)arguments["xslsite"];
            String xslDocumentLibrary = (String)arguments["xsldocumentlibrary"];
            String xslFile = (String)arguments["xslfile"];
            // Defaults to false when omitxmldeclaration is absent; when it is present,
            // IsAffirmative decides.
            bool omitXmlDeclaration = false;
            if (arguments["omitxmldeclaration"] != null)
            {
                omitXmlDeclaration = IsAffirmative((String)arguments["omitxmldeclaration"]);
            }

            // Both the stylesheet web and the item's web are opened inside this elevated delegate,
            // and the item update below runs under it too.
            SVCoreUtility.RunWithElevatedPrivileges(delegate()
            {
                using(SiteWebPair xsl_pair = SVCoreUtility.GetSiteWebPair(xslSite))
                {
                    SPSite xsl_site = xsl_pair.Site;
                    SPWeb xsl_web = xsl_pair.Web;

                    // Only one trailing slash is removed so the path below has a single separator:
                    // xslSite S/, library L and file F give S/L/F. The site pair above was already
                    // opened with the untrimmed value.
                    if (xslSite.EndsWith("/")) xslSite = xslSite.Substring(0, xslSite.Length-1);
                    String xsl = xsl_web.GetFileAsString(xslSite + "/" + xslDocumentLibrary + "/" + xslFile);

                    // A null or empty stylesheet skips the transformation entirely and falls
                    // through to the warning below; the method still returns true.
                    if ((null != xsl) && (xsl.Length > 0))
                    {
                        // The stylesheet is written to a temporary file because TransformToString
                        // takes a file path; Path.GetTempFileName creates that file, and it is
                        // deleted after the transform.
                        String tempXslFile = Path.GetTempFileName();
                        PluginUtil.WriteFile(tempXslFile, xsl);

                        using(SiteWebPair pair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                        {
                            SPSite site = pair.Site;
                            SPWeb web = pair.Web;

                            // listId must be a GUID string, since the Guid constructor throws on
                            // any other format.
                            SPList list = web.Lists[new Guid(listId)];

                            SPListItem item = list.GetItemById(itemId);

                            String xml = null;

                            // A special case where the user is asking for the raw item's XML.
                            if (xmlColumn.Trim() == "[$ListItem.Xml]")
                            {
                                xml = item.Xml;

                                // Inject the IDs: processId, web_guid, and list_guid -- we hand modify the XML coming
                                // because we don't need to "open" the item.
                                int cut = xml.IndexOf("/>");
                                // The three attributes are spliced in just before the first "/>"
                                // found, each surrounded by spaces, and the "/>" and anything
                                // after it are kept. When no "/>" is found, the item XML is used
                                // unchanged.
                                if (cut != -1)
                                {
                                    xml = xml.Substring(0,cut) + 
                                        " sv_ProcessId='" + processId.ToString() + "' sv_WebGuid='" + web.ID.ToString() + "' sv_ListGuid='" + list.ID.ToString() + "' " + 
                                        xml.Substring(cut);
                                }
                            }
                            else
                            {
                                // Otherwise the named column's value is cast to a string and used
                                // as the source XML.
                                xml = (String)item[xmlColumn];
                            }

                            String results = XslTransformationHelper.TransformToString(xml, tempXslFile);
                            // The check is positional: a declaration is added only when "<?xml" is
                            // not at index 0. An affirmative omitxmldeclaration only stops the
                            // prepending and never removes a declaration the stylesheet produced.
                            if ((results.IndexOf("<?xml") != 0) && (!omitXmlDeclaration))
                            {
                                // The prepended declaration states UTF-8 and standalone, followed
                                // by a CRLF before the results.
                                results = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\" ?>" + "\r\n" + results;
                            }

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("Xsl: {0}", xsl);
                                logger.Debug("Xml: {0}", xml);
                                logger.Debug("Results: {0}", results);
                            }

                            // The temporary stylesheet is removed before the results are written
                            // out.
                            File.Delete(tempXslFile);

                            // Missing parent directories are created first, so file may point into
                            // a folder that does not exist yet.
                            if ((file != null) && (file.Length > 0))
                            {
                                FileInfo fileInfo = new FileInfo(file);
                                if (!Directory.Exists(fileInfo.DirectoryName))
                                {
                                    Directory.CreateDirectory(fileInfo.DirectoryName);
                                }
                                PluginUtil.WriteFile(file, results);
                            }

                            // When a column is also given, the same results are saved to the item
                            // as well, and Update commits the change.
                            if ((column != null) && (column.Length > 0))
                            {
                                item[column] = results;
                                item.Update();
                            }
                        }
                    }
                    else
                    {
                        logger.Warn("The XSL file at site '{0}' in document library '{1}' in file '{2}' returned null or zero length contents.", xslSite, xslDocumentLibrary, xslFile);
                    }
                }
            });
            trace_logger.Exiting();
            return true;
        }

        #endregion

        #region Logging Definitions.

        /// <summary>
        /// Loggers are named after the declaring type, with Trace. and Timer. prefixes for the
        /// tracing and timing channels.
        /// </summary>
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion
	
        #region Resources

        /// <summary>
        /// Source of the InvalidParameters message raised by ValidateArguments.
        /// </summary>
        private static readonly System.Resources.ResourceManager rm =
            new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        #endregion
    }
}

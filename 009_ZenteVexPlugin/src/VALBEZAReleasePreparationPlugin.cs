/*
 * Prepares a release form. Under elevated privileges it loads the current item's FormXml, finds
 * child items by running an ODBC query keyed on the form's ItemGuid, and writes one my:group2 row
 * per child into the form. It sets a release status column on the parent item named by the form's
 * WebGuid, ListGuid and ItemGuid, and on each child item. It records file names, titles and launch
 * links in the form, then saves the changed FormXml back to the item. OnWorkFlowEvent only wraps
 * PrepareRelease in elevation and error logging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Data.Odbc;
using Microsoft.SharePoint;

using ZenteVex.SVCore;
using ZenteVex.PluginHelper;


namespace ZenteVex.Plugin
{
#pragma warning disable 1591

    public class VALBEZAReleasePreparationPlugin : PluginCommon, IWFPluginAction
    {
        #region Private Field(s)

        /// <summary>
        /// Loggers are named after the declaring type through reflection, with Trace. and Timer.
        /// prefixes giving separate names.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #endregion Private Field(s)

        #region Public Method(s)

        /// <summary>
        /// Returns true once PrepareRelease finishes; any exception it throws is logged and
        /// rethrown to the workflow caller.
        /// </summary>
        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site Url: " + this.relativeURL);
                logger.Debug("Host: " + this.hostName);
                logger.Debug("Web Guid: " + this.webId);
                logger.Debug("List Name: " + this.listName);
                logger.Debug("List Guid: " + this.listId);
                logger.Debug("Item Id: " + this.itemId);
            }

            try
            {
                SPSecurity.CodeToRunElevated codeToRunElevated = new SPSecurity.CodeToRunElevated(this.PrepareRelease);
                SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                throw e;
            }

            trace_logger.Exiting();

            return true;
        }

        #endregion Public Method(s)

        #region Private Method(s)

        /// <summary>
        /// The form document is edited in memory and written back only at the end. An exception
        /// part-way through therefore leaves FormXml unchanged, while status updates already saved
        /// on parent or child items stay in place. Failed status Update() calls are logged and
        /// skipped, but missing XML nodes, bad GUID text or query errors end the method.
        /// </summary>
        private void PrepareRelease()
        {
            using (SiteWebPair theSiteWebPair = SVCoreUtility.GetSiteWebPair(this.hostName + this.relativeURL))
            {
                SPSite theSite = theSiteWebPair.Site;
                SPWeb theWeb = theSiteWebPair.Web;

                theSite.AllowUnsafeUpdates = true;
                theWeb.AllowUnsafeUpdates = true;

                logger.Info("About to instantiate SharePoint objects.");

                SPList theList = theWeb.Lists[this.listName];
                SPListItem theItem = theList.GetItemById(this.itemId);

                logger.Info("Instantiated SharePoint objects.");

                logger.Info("About to retrieve parameter values.");

                WFParms theParms = new WFParms();
                // Reads the ODBC connection string and query, the three GUID column names, the
                // release status column and value, and an optional display value appended to child
                // links.
                theParms.parse(this.arguments, true);

                string theChildQueryConnectionString = theParms.getParm("childqueryconnectionstring");
                string theChildQuery = theParms.getParm("childquery");

                string theWebGuidColumnName = theParms.getParm("webguidcolumnname");
                string theListGuidColumnName = theParms.getParm("listguidcolumnname");
                string theItemGuidColumnName = theParms.getParm("itemguidcolumnname");

                string theReleaseStatusColumnName = theParms.getParm("releasestatuscolumn");
                string theReleaseStatus = theParms.getParm("releasestatusvalue");
                string theDisplay = theParms.getParm("display");

                logger.Info("Retrieved parameter values.");

                logger.Info("About to retrieve the FormXml.");

                XmlDocument theFormXmlDocument = new XmlDocument();
                string theFormXml = (string)theItem["FormXml"];
                theFormXmlDocument.LoadXml(theFormXml);

                // This namespace manager is passed to every my: XPath below.
                XmlNamespaceManager theFormXmlNamespaceManager = LoadXmlNamespace(theFormXmlDocument);

                logger.Info("Retrieved the FormXml.");

                logger.Info("About to get the Item GUID.");

                XmlNode theItemGuidNode = theFormXmlDocument.SelectSingleNode(@"//my:ItemGuid", theFormXmlNamespaceManager);
                string theItemGuidNodeValue = theItemGuidNode.InnerText;

                // Parsing and re-formatting normalizes the GUID: braced or upper-case text becomes
                // the lower-case 8-4-4-4-12 form. That form is put into the query and used to find
                // the parent item, and text that is not a GUID throws here.
                Guid theItemGuid = new Guid(theItemGuidNodeValue);

                theItemGuidNodeValue = theItemGuid.ToString();

                logger.Info("Got the Item GUID.");
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Item GUID: {0}", theItemGuidNodeValue);
                }

                logger.Info("About to query the database for child items.");

                ArrayList theWebGuids = new ArrayList();
                ArrayList theListGuids = new ArrayList();
                ArrayList theItemGuids = new ArrayList();

                OdbcConnection theChildConnection = new OdbcConnection(theChildQueryConnectionString);
                OdbcCommand theChildCommand = null;
                OdbcDataReader theChildReader = null;

                try
                {
                    theChildConnection.Open();

                    // The child query is a composite format string whose {0} is replaced by the
                    // normalized item GUID, so any literal braces in it must be doubled.
                    theChildQuery = string.Format(theChildQuery, theItemGuidNodeValue);
                    theChildCommand = new OdbcCommand(theChildQuery, theChildConnection);
                    theChildCommand.Parameters.Clear();
                    theChildReader = theChildCommand.ExecuteReader();

                    int theDataOrdinal;

                    // Each row must supply all three named columns as GUIDs. The three lists grow
                    // together and stay parallel, one entry per child.
                    while (theChildReader.Read())
                    {
                        theDataOrdinal = theChildReader.GetOrdinal(theWebGuidColumnName);
                        theWebGuids.Add(theChildReader.GetGuid(theDataOrdinal).ToString());

                        theDataOrdinal = theChildReader.GetOrdinal(theListGuidColumnName);
                        theListGuids.Add(theChildReader.GetGuid(theDataOrdinal).ToString());

                        theDataOrdinal = theChildReader.GetOrdinal(theItemGuidColumnName);
                        theItemGuids.Add(theChildReader.GetGuid(theDataOrdinal).ToString());
                    }
                }
                finally
                {
                    // The reader and connection are closed even when opening, executing or reading
                    // fails.
                    if (theChildReader != null && !theChildReader.IsClosed)
                    {
                        theChildReader.Close();
                    }
                    if (theChildConnection != null && (theChildConnection.State & System.Data.ConnectionState.Open) == ConnectionState.Open)
                    {
                        theChildConnection.Close();
                    }
                }

                logger.Info("Queried the database for child items.");

                logger.Info("About to populate the GUIDs in the form.");

                // The form is expected to hold one my:group2 template row. For n children, n−1
                // deep clones are inserted after it to give n rows; for example, 3 children give 2
                // clones and rows group2[1] to group2[3]. With no children the rows are left
                // untouched.
                if (theItemGuids.Count > 0)
                {
                    XmlNode theGroup2Node = theFormXmlDocument.SelectSingleNode(@"//my:group2", theFormXmlNamespaceManager);

                    XmlNode theNewNode;

                    for (int theIndex = 0, theCount = theItemGuids.Count - 1; theIndex < theCount; theIndex++)
                    {
                        theNewNode = theGroup2Node.CloneNode(true);
                        theFormXmlDocument.ImportNode(theNewNode, true);
                        theGroup2Node.ParentNode.InsertAfter(theNewNode, theGroup2Node);
                    }

                    XmlNode theCurrentGroup2Node;
                    XmlNode theWorkingNode;

                    // Rows are located by their 1-based XPath position, and row i receives entry i
                    // of each GUID list.
                    for (int theIndex = 0, theCount = theItemGuids.Count; theIndex < theCount; theIndex++)
                    {
                        theCurrentGroup2Node = theFormXmlDocument.SelectSingleNode(@"//my:group2[" + (theIndex + 1).ToString() + "]", theFormXmlNamespaceManager);

                        theWorkingNode = theCurrentGroup2Node.SelectSingleNode(@"my:ChildWebGuid", theFormXmlNamespaceManager);
                        theWorkingNode.InnerText = (string)theWebGuids[theIndex];

                        theWorkingNode = theCurrentGroup2Node.SelectSingleNode(@"my:ChildListGuid", theFormXmlNamespaceManager);
                        theWorkingNode.InnerText = (string)theListGuids[theIndex];

                        theWorkingNode = theCurrentGroup2Node.SelectSingleNode(@"my:ChildItemGuid", theFormXmlNamespaceManager);
                        theWorkingNode.InnerText = (string)theItemGuids[theIndex];
                    }
                }

                logger.Info("Populated the GUIDs in the form.");

                logger.Info("About to update the parent list item with status.");

                // Opens a separate SPSite by the current site's ID; it and the web opened from it
                // are disposed in finally blocks.
                SPSite theRemoteSite = new SPSite(theSite.ID);
                try
                {
                    theRemoteSite.AllowUnsafeUpdates = true;

                    XmlNode theRemoteGuidNode = theFormXmlDocument.SelectSingleNode(@"//my:WebGuid", theFormXmlNamespaceManager);
                    // The parent update is skipped when my:WebGuid or my:ListGuid is empty. The
                    // item itself is found by the normalized ItemGuid taken from the form.
                    if (theRemoteGuidNode.InnerText != null && theRemoteGuidNode.InnerText.Length > 0)
                    {
                        SPWeb theRemoteWeb = theRemoteSite.OpenWeb(new Guid(theRemoteGuidNode.InnerText));
                        try
                        {
                            theRemoteWeb.AllowUnsafeUpdates = true;

                            theRemoteGuidNode = theFormXmlDocument.SelectSingleNode(@"//my:ListGuid", theFormXmlNamespaceManager);

                            if (theRemoteGuidNode.InnerText != null && theRemoteGuidNode.InnerText.Length > 0)
                            {
                                SPList theRemoteList = theRemoteWeb.Lists[new Guid(theRemoteGuidNode.InnerText)];

                                SPListItem theRemoteItem = theRemoteList.GetItemByUniqueId(new Guid(theItemGuidNodeValue));

                                theRemoteItem[theReleaseStatusColumnName] = theReleaseStatus;

                                // A failed Update on the parent is logged and processing continues
                                // to the file name and the children.
                                try
                                {
                                    theRemoteItem.Update();
                                }
                                catch (Exception e)
                                {
                                    logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                                }

                                logger.Info("About to set the file name for the main item.");

                                XmlNode theRemoteFileNameNode = theFormXmlDocument.SelectSingleNode(@"//my:PartFilename", theFormXmlNamespaceManager);
                                // Records the parent item's file name in my:PartFilename.
                                theRemoteFileNameNode.InnerText = theRemoteItem.File.Name;

                                logger.Info("Set the file name for the main item.");
                            }
                        }
                        finally
                        {
                            theRemoteWeb.Dispose();
                        }
                    }
                }
                finally
                {
                    theRemoteSite.Dispose();
                }

                logger.Info("Updated the parent list item with status.");

                logger.Info("About to update the child items with status and writing child titles.");

                // Child items are reached through the site at hostName + relativeURL, opening each
                // child's web by its GUID and disposing it after that child.
                SPSite theChildSite = new SPSite(this.hostName + this.relativeURL);
                try
                {
                    theChildSite.AllowUnsafeUpdates = true;

                    for (int theIndex = 0, theCount = theItemGuids.Count; theIndex < theCount; theIndex++)
                    {
                        string theChildWebGuid = (string)theWebGuids[theIndex];
                        string theChildListGuid = (string)theListGuids[theIndex];
                        string theChildItemGuid = (string)theItemGuids[theIndex];

                        SPWeb theChildWeb = theChildSite.OpenWeb(new Guid(theChildWebGuid));
                        try
                        {
                            theChildWeb.AllowUnsafeUpdates = true;

                            SPList theChildList = theChildWeb.Lists[new Guid(theChildListGuid)];

                            SPListItem theChildItem = theChildList.GetItemByUniqueId(new Guid(theChildItemGuid));

                            logger.Info("About to write child information to FormXml.");

                            string theTitle = theChildItem.Title;
                            string theLinkName = theChildItem.File.Name;

                            XmlNode theLaunchNode = theFormXmlDocument.SelectSingleNode(@"//my:group2[" + (theIndex + 1).ToString() + "]/my:ChildTitle", theFormXmlNamespaceManager);
                            theLaunchNode.InnerText = theTitle;

                            theLaunchNode = theFormXmlDocument.SelectSingleNode(@"//my:group2[" + (theIndex + 1).ToString() + "]/my:ChildLinkName", theFormXmlNamespaceManager);
                            theLaunchNode.InnerText = theLinkName;

                            theLaunchNode = theFormXmlDocument.SelectSingleNode(@"//my:group2[" + (theIndex + 1).ToString() + "]/my:ChildComposedUrl", theFormXmlNamespaceManager);
                            // The link carries the child's web, list and item GUIDs as query
                            // parameters, plus &Display=value when the display argument is
                            // non-empty.
                            theLaunchNode.InnerText = @"launch_file_guids.zentevex.aspx?WebGuid=" + theChildWebGuid + "&ListGuid=" + theChildListGuid + "&ItemGuid=" + theChildItemGuid;

                            if (theDisplay != null && theDisplay.Length > 0)
                            {
                                theLaunchNode.InnerText = theLaunchNode.InnerText + @"&Display=" + theDisplay;
                            }

                            logger.Info("Wrote child information to FormXml.");

                            try
                            {
                                logger.Info("About to update the release status column.");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("About to write '{0}' to the column '{1}'.", theReleaseStatus, theReleaseStatusColumnName);
                                }

                                // The child item is fetched again before its status is set. A
                                // failure anywhere in this try is logged and the loop moves on to
                                // the next child.
                                theChildItem = theChildList.GetItemByUniqueId(new Guid(theChildItemGuid));

                                theChildItem[theReleaseStatusColumnName] = theReleaseStatus;

                                theChildItem.Update();

                                logger.Info("Updated the release status column.");
                            }
                            catch (Exception e)
                            {
                                logger.Warn("Exception thrown (continuing): {0}", e.ToString());
                            }
                        }
                        finally
                        {
                            theChildWeb.Dispose();
                        }
                    }
                }
                finally
                {
                    theChildSite.Dispose();
                }

                logger.Info("Updated the child items with status and wrote child titles.");

                logger.Info("About to update the FormXml.");

                // Serializes the edited document and saves it into the original item's FormXml.
                // This is the only write of the form, and it comes after all parent and child
                // updates.
                theFormXml = GetString(theFormXmlDocument);
                theItem["FormXml"] = theFormXml;

                theItem.Update();

                logger.Info("Updated the FormXml.");
            }
        }

        #endregion Private Method(s)
    }

#pragma warning restore 1591
}

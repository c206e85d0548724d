/*
 * Schedules a deferred "completeassignment" service job when a workflow event fires. The "until"
 * argument is read first as a TimeSpan added to the current local time, and otherwise as an
 * absolute DateTime. If neither parses, or the argument is absent, only a log entry is written. On
 * success it builds a small XML payload from the instance's process ID, tag, host name and
 * relative URL, and stores it through WFPluginUtil.InsertServiceEntry with the computed start
 * time. When a non-empty "serviceidcolumn" argument is given, it then writes the new service ID
 * into that column of the current list item with elevated privileges.
 */
using System;
using System.Xml;
using System.Collections;
using Microsoft.SharePoint;
using System.IO;
using System.Reflection;

using ZenteVex.SVCore;
using System.Threading;
using System.Data.SqlClient;

namespace ZenteVex.Plugin
{
    public class WaitPlugin : PluginCommon, ZenteVex.PluginHelper.IWFPluginAction
    {
        // ReSharper disable once InconsistentNaming
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        // ReSharper disable once InconsistentNaming
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        // ReSharper disable once InconsistentNaming
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        public bool OnWorkFlowEvent()
        {
            trace_logger.Entering();

            Hashtable hshArguments = ParseArguments(arguments, false);
            string strTimeSpan = ProcessArgumentSubstitutions((string)hshArguments["until"], FormXml);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("until argument: {0}", strTimeSpan);
            }

            if (strTimeSpan != null)
            {
                logger.Info("About to process.");
                DateTime startDateTime = DateTime.Now;
                bool blnValidTimeSpan = false;
                try
                {
                    logger.Info("About to parse the TimeSpan.");
                    // TimeSpan.Parse is tried first, so a bare number such as "5" means five days
                    // from now, and "01:30:00" means ninety minutes from now.
                    System.TimeSpan ts = System.TimeSpan.Parse(strTimeSpan);
                    logger.Info("Parsed the TimeSpan.");
                    startDateTime = startDateTime.Add(ts);
                    blnValidTimeSpan = true;
                }
                catch (Exception)
                {
                    logger.Info("Parsing the TimeSpan was unsuccessful.");
                    try
                    {
                        logger.Info("About to parse the DateTime.");
                        // Only reached when the value is not a valid TimeSpan. It is parsed with
                        // the current culture and used as the absolute start time, with no check
                        // that it lies in the future.
                        startDateTime = DateTime.Parse(strTimeSpan);
                        logger.Info("Parsed the DateTime.");
                        blnValidTimeSpan = true;
                    }
                    catch (Exception)
                    {
                        logger.Warn("Parsing the DateTime was unsuccessful.");
                        logger.Warn("until argument: {0}", strTimeSpan);
                    }
                }
                if (blnValidTimeSpan)
                {
                    var stringWriter = new StringWriter();
                    var writer = new XmlTextWriter(stringWriter);

                    #region Generate service xml

                    writer.WriteStartDocument();
                    writer.WriteStartElement("CompleteAssignmentExecutor");
                    writer.WriteAttributeString("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                    writer.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");
                    writer.WriteElementString("ProcessId", processId.ToString());
                    writer.WriteElementString("Tag", internalTag.ToString());
                    writer.WriteElementString("HostName", hostName.ToString());
                    writer.WriteElementString("RelativeUrl", relativeURL.ToString());

                    // WriteEndDocument closes the still-open root element, so no explicit
                    // WriteEndElement is needed before the writer is closed.
                    writer.WriteEndDocument();
                    writer.Close();

                    #endregion

                    string serviceXml = stringWriter.ToString();

                    // The same host name plus relative URL is used here for the configuration
                    // lookup and below to open the site and web, so both refer to the same
                    // location.
                    long insertedServiceID = WFPluginUtil.InsertServiceEntry(startDateTime, "completeassignment", serviceXml, SVCoreUtility.ZenteVexAssemblyName, "ZenteVex.Service.CompleteAssignmentExecutor", hostName + relativeURL);
                    // InsertServiceEntry returns -1 when nothing was inserted. Any database
                    // exception it throws is not caught here and propagates out of
                    // OnWorkFlowEvent.
                    if (insertedServiceID > 0)
                    {
                        logger.Info("CompleteAssignment database insertion was successful.");
                        // A missing or empty "serviceidcolumn" argument means the service ID is
                        // not written back to the list item.
                        if (hshArguments["serviceidcolumn"] != null && ((string)hshArguments["serviceidcolumn"]).Length > 0)
                        {
                            logger.Info("serviceidcolumn argument is NON-NULL.");
                            logger.Info("About to impersonate.");
                            SPSecurity.CodeToRunElevated codeToRunElevated = new SPSecurity.CodeToRunElevated(delegate()
                            {
                                using (var siteWebPair = SVCoreUtility.GetSiteWebPair(hostName + relativeURL))
                                {
                                    SPSite site = siteWebPair.Site;
                                    SPWeb web = siteWebPair.Web;
                                    // Lets listItem.Update() go through without a form digest on
                                    // the current request.
                                    web.AllowUnsafeUpdates = true;
                                    string sanitizedServiceIDColumn = StripBrackets((string)hshArguments["serviceidcolumn"]);
                                    SPList list = web.Lists[listName];
                                    SPListItem listItem = list.GetItemById(itemId);
                                    // The elevated delegate captures insertedServiceID and the
                                    // parsed arguments, and looks up the item by the instance's
                                    // list name and item ID.
                                    listItem[sanitizedServiceIDColumn] = insertedServiceID;
                                    listItem.Update();
                                }
                            });
                            SVCoreUtility.RunWithElevatedPrivileges(codeToRunElevated);
                        }
                    }
                    else
                    {
                        logger.Warn("The CompleteAssignment entry could not be inserted into the database.");
                    }
                }//IF:VALID TIME STAMP
            }//IF:not NULL
            trace_logger.Exiting();
            // Returns true in every path, including when the "until" value could not be parsed or
            // the insert failed.
            return true;
        }//PM:OnWorkFlowEvent
    }//CLASS:WaitPlugin
}

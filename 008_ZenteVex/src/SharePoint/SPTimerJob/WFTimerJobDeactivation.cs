/*
 * Reverts, for each IIS zone of the job's web application, what activation left in that zone's
 * root folder, with all per-zone work running in one delegate passed to RunWithElevatedPrivileges.
 * A zone's root path comes from its IIS settings, and IsWorkflowInstalled lets the zone through
 * only when the WFTimerJobActivation.xml there marks Installed as true. A zone that passes goes
 * through RemoveTrustSettingsAndBelraTor, then DeleteNlogFiles, then removal of the wpcatalog
 * folder under the setup folder, and finally a rewrite of the activation file with Installed set
 * to false. That rewrite must stay last: the web.config step reads the saved trust element from
 * the same file, and once Installed is false later runs skip the zone.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Collections.Generic;
using ZenteVex.SVCore;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Security;

namespace ZenteVex.SharePoint.SPTimerJob
{

    /// <summary>
    /// Timer job that undoes the per-zone changes made on activation: restores the saved trust
    /// element, removes the BelraTor module, deletes logging files and the web part catalog,
    /// and marks the activation file as not installed.
    /// </summary>
    [Guid("D4101374-968B-4680-ABB7-716CE2C06F82")]
    public class WFTimerJobDeactivation : SPJobDefinition
    {
        /// <summary>
        /// MethodBase.GetCurrentMethod().DeclaringType is this class during static initialization,
        /// so all three loggers are named after the class's full name, and the "Trace." and
        /// "Timer." prefixes give entry/exit tracing its own logger name apart from ordinary
        /// messages.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        public static string JobName = "Talberen Workflow Timer Job- Feature deactivation";

        /// <summary>
        /// SharePoint rebuilds persisted job definitions through a parameterless constructor, so
        /// this one must exist even though it sets nothing.
        /// </summary>
        public WFTimerJobDeactivation()
        {

        }

        public WFTimerJobDeactivation(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// The job is tied to the web application with no specific server and SPJobLockType.None,
        /// so no job lock is taken; Title is set to the same string as the job name.
        /// </summary>
        public WFTimerJobDeactivation(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            this.Title = jobName;
        }

        /// <summary>
        /// One try surrounds the whole elevated run. An exception that escapes a zone, such as the
        /// thrown missing-web.config exception, ends processing of every later zone and is only
        /// logged by the catch below.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            SPSecurity.CodeToRunElevated elevatedCode = null;

            trace_logger.Entering();
            try
            {
                // elevatedCode was just set to null, so this test always passes and the delegate
                // is built on every Execute call.
                if (elevatedCode == null)
                {
                    elevatedCode = new SPSecurity.CodeToRunElevated(delegate
                    {
                        // loop through each SPIISSetting in current webApplication
                        string wwwRootDirectoryDestination = string.Empty;
                        // Zones are visited one by one. If two zones share one root path, the
                        // first pass sets Installed to false, so IsWorkflowInstalled returns false
                        // on the second pass and that folder is skipped.
                        foreach (KeyValuePair<SPUrlZone, SPIisSettings> settingPair in WebApplication.IisSettings)
                        {
                            // Any exception reading a zone's path is logged and only that zone is
                            // skipped; the continue keeps the previous zone's path from being
                            // reused.
                            try
                            {
                                SPIisSettings iisSetting = settingPair.Value;
                                wwwRootDirectoryDestination = iisSetting.Path.FullName;
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Continuing.An error occurred in the timer job for Deactivating the feature: {0}", ex.Message);
                                continue;
                            }

                            // A zone is left untouched when it has no activation file, no
                            // /TimerJob/Workflow node, or an Installed value other than a
                            // case-insensitive "true".
                            if (IsWorkflowInstalled(wwwRootDirectoryDestination) == false)
                            {
                                continue;
                            }

                            string webConfigFile = Path.Combine(wwwRootDirectoryDestination, @"web.config");
                            logger.Info("Web.config file path {0}.", webConfigFile);
                            if (!File.Exists(webConfigFile))
                            {
                                // Unlike the other per-zone failures, this one is thrown out of
                                // the delegate, so it ends the run for all remaining zones.
                                throw new Exception("Unable to find web.config for this web application.");
                            }

                            #region Removing trust settings for solution and error handlers (SelroBex and HomeNetWorkFlowService)
                            //updating web.config 
                            RemoveTrustSettingsAndBelraTor(wwwRootDirectoryDestination);
                            logger.Info("Going to delete Nlog files.");
                            // A failure deleting .nlog files is logged, and the zone's remaining
                            // cleanup still runs.
                            try
                            {
                                this.DeleteNlogFiles(wwwRootDirectoryDestination);
                                logger.Info("Deleted.");
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Error occured:" + ex.StackTrace + ex);
                            }
                            #endregion

                            #region deleting webparts from WebParts folder (if present).
                            string hiveFolderPath = string.Empty;
                            // This path is under the shared setup folder, not the zone root. The
                            // first zone processed deletes wpcatalog, and later zones find
                            // Directory.Exists false.
                            hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                            string webPartsFolderPath = Path.Combine(hiveFolderPath, "WorkflowRoot\\WebParts");
                            webPartsFolderPath = Path.Combine(webPartsFolderPath, @"wpcatalog");
                            try
                            {
                                if (Directory.Exists(webPartsFolderPath))
                                {
                                    // The true argument deletes the folder with all its files and
                                    // subfolders; a locked file makes the delete throw, which is
                                    // logged before the zone continues.
                                    Directory.Delete(webPartsFolderPath, true);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Error occurred while deleting web parts directory {0}:{1}", webPartsFolderPath, ex.Message);
                                logger.Info("Continuing..");
                            }
                            #endregion

                            #region Setting Installed attribute (false) and writing back the Activation file.
                            //path to find the xml file (WFTimerJobActivation.xml) which tells
                            //what all operations have been done during installation
                            string xmlFileActivation = Path.Combine(wwwRootDirectoryDestination, "WFTimerJobActivation.xml");
                            logger.Info("WFTimerJobActivation.xml file path: {0}.", xmlFileActivation);
                            // Without the activation file nothing is rewritten, though
                            // IsWorkflowInstalled only let this zone through after reading that
                            // file.
                            if (File.Exists(xmlFileActivation))
                            {
                                logger.Info("WFTimerJobActivation.xml exists.");
                                //update attribute in WFTimerJobActivation.xml file
                                XmlDocument doc = new XmlDocument();
                                // With XmlResolver set to null, the loader resolves no external
                                // DTDs or entities referenced by the file.
                                doc.XmlResolver = null;
                                doc.LoadXml(File.ReadAllText(xmlFileActivation));
                                logger.Info("About to find /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                // The node and attribute lookups mirror IsWorkflowInstalled. A
                                // missing attribute is created, so whenever the node exists the
                                // saved file carries Installed="false".
                                XmlNode WorkflowNode = doc.SelectSingleNode("/TimerJob/Workflow");
                                if (WorkflowNode != null)
                                {
                                    logger.Info("Found /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                    logger.Info("About to find Installed attribute in the node /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                    XmlAttribute InstalledAttribute = WorkflowNode.Attributes["Installed"];
                                    if (InstalledAttribute != null)
                                    {
                                        logger.Info("Found Installed attribute in the node /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                        InstalledAttribute.Value = "false";
                                        logger.Info("Installed attribute set to false in the node /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                    }
                                    else
                                    {
                                        logger.Info("Installed attribute not Found in the node /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                        XmlAttribute NewInstalledAttribute = doc.CreateAttribute("Installed");
                                        NewInstalledAttribute.Value = "false";
                                        WorkflowNode.Attributes.Append(NewInstalledAttribute);
                                        logger.Info("Added Installed attribute set to false in the node /TimerJob/Workflow node in WFTimerJobActivation.xml");
                                    }
                                    logger.Info("About to delete Activation file {0}.", xmlFileActivation);
                                    // The old file is deleted and the edited in-memory document is
                                    // written back to the same path; only after Save completes do
                                    // later runs see Installed as false.
                                    File.Delete(xmlFileActivation);
                                    logger.Info("Deleted Activation file.");
                                    logger.Info("About to save new Activation file {0}.", xmlFileActivation);
                                    doc.Save(xmlFileActivation);
                                    logger.Info("Saved New Activation file at {0}.", xmlFileActivation);
                                }
                            }
                            #endregion
                        }
                    });
                }
                // The delegate runs with elevated privileges, and exceptions raised inside it come
                // back out through this call to the catch below.
                SPSecurity.RunWithElevatedPrivileges(elevatedCode);
            }
            catch (Exception ex)
            {
                // Only the exception message is recorded here; the stack trace is not logged.
                logger.Error("An error occurred while executing the timer job for deactvating the feature: {0}", ex.Message);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Serializes a node, here the whole web.config document, to a string. Because the document
        /// was loaded without PreserveWhitespace, its original layout is dropped and
        /// Formatting.Indented re-indents the whole output.
        /// </summary>
        private string GetString(XmlNode theNode)
        {
            trace_logger.Entering();
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            xmlWriter.Formatting = Formatting.Indented;
            theNode.WriteTo(xmlWriter);
            // Flush pushes buffered output into the StringWriter; reading it before flushing could
            // return truncated XML.
            xmlWriter.Flush();
            trace_logger.Exiting();
            return stringWriter.ToString();
        }

        /// <summary>
        /// Puts back the trust element saved at activation and removes the BelraTor module,
        /// then rewrites web.config through a ".new" backup. Throws if web.config is missing.
        /// </summary>
        private void RemoveTrustSettingsAndBelraTor(string wwwRootPath)
        {
            trace_logger.Entering();
            string hiveFolderPath = string.Empty;

            hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);

            string webConfigFile = Path.Combine(wwwRootPath, @"web.config");
            logger.Info("Web.config file: {0}.", webConfigFile);
            if (!File.Exists(webConfigFile))
            {
                throw new Exception("web.config file not found for this web application.");
            }
            string xmlFileActivationPath = Path.Combine(wwwRootPath, "WFTimerJobActivation.xml");
            string xmlText = File.ReadAllText(webConfigFile);
            XmlDocument webConfigDocument = new XmlDocument();
            webConfigDocument.XmlResolver = null;
            webConfigDocument.LoadXml(xmlText);
            // Without the activation file, only the BelraTor removal below happens, and the trust
            // element in web.config stays as it is.
            if (File.Exists(xmlFileActivationPath))
            {
                logger.Info("Activation file exists at {0}.", xmlFileActivationPath);
                string xmlTextActivation = File.ReadAllText(xmlFileActivationPath);
                XmlDocument xmlFileActivation = new XmlDocument();
                xmlFileActivation.XmlResolver = null;
                xmlFileActivation.LoadXml(xmlTextActivation);
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Activation Xml file: " + xmlTextActivation);
                }

                #region Restore Old Trust Node.
                XmlNodeList trustNodeList = null;
                string OldTrustNode = string.Empty;

                logger.Info("About to restore old Trust Node.");
                // Exactly one TrustNode is required; zero or several leave OldTrustNode empty, and
                // nothing is restored. Its Value attribute holds a whole trust element as XML
                // text. If that attribute is missing, the NullReferenceException leaves this
                // method and ends the run in Execute.
                trustNodeList = xmlFileActivation.SelectNodes("/TimerJob/OldTrustNode/TrustNode");

                if (trustNodeList != null && trustNodeList.Count == 1)
                {
                    OldTrustNode = trustNodeList[0].Attributes["Value"].Value.ToString();
                    logger.Info("old Trust Node: {0}.", OldTrustNode.ToString());
                }
                if (OldTrustNode != null && OldTrustNode.Length > 0)
                {
                    logger.Info("old Trust Node not null.");
                    logger.Info(" About to find Trust Node in web.config file.");
                    XmlNode currentTrustNode = webConfigDocument.SelectSingleNode("/configuration/system.web/trust");
                    // If web.config has no trust element under system.web, the saved one is not
                    // added, even when a value was found.
                    if (null != currentTrustNode)
                    {
                        logger.Info("Found Trust Node in web.config file.");
                        XmlNode parent = currentTrustNode.ParentNode;
                        parent.RemoveChild(currentTrustNode);
                        logger.Info("Removed Trust Node in web.config file.");
                        XmlDocument tempDoc = new XmlDocument();
                        tempDoc.XmlResolver = null;
                        // The saved text is parsed in its own document. ImportNode with deep=true
                        // then copies it and its children into webConfigDocument, since a node
                        // from one XmlDocument cannot be appended to another.
                        tempDoc.LoadXml(OldTrustNode);
                        XmlElement root = tempDoc.DocumentElement;
                        XmlNode importNode = webConfigDocument.ImportNode(root, true);
                        // The restored element becomes the last child of system.web, not
                        // necessarily where the removed element stood.
                        parent.AppendChild(importNode);
                        logger.Info("Restored Old Trust Node in web.config file.");
                    }
                }
                #endregion
            }
            logger.Info("web.config file exists.");
            string xpath = @"/configuration/system.webServer/modules";

            logger.Info("About to find ErrorHandler node in web.config file.");
            // Only the module entry named BelraTor is removed; any other modules stay.
            XmlNode BelraTorNode = webConfigDocument.SelectSingleNode(xpath + "/add[@name='BelraTor']");
            // The name match in the XPath is case-sensitive, so an entry whose name differs only
            // in case is left in place.
            if (null != BelraTorNode)
            {
                logger.Info("Found ErrorHandler node in web.config file.");
                BelraTorNode.ParentNode.RemoveChild(BelraTorNode);
                logger.Info("Removed ErrorHandler node in web.config file.");
            }
            logger.Info("About to write back changed web.config file.");
            // The document is serialized before the file is moved, so a serialization failure
            // leaves web.config untouched on disk.
            string xmlText2 = GetString(webConfigDocument);
            string webconfigbackup = string.Empty;
            // A leftover web.config.new from an earlier run is deleted first because File.Move
            // throws when the destination already exists; web.config is then moved aside as the
            // fallback copy.
            if (File.Exists(webConfigFile))
            {
                webconfigbackup = webConfigFile + ".new";
                logger.Info("Web.config backup file {0}.", webconfigbackup);
                if (File.Exists(webconfigbackup))
                {
                    File.Delete(webconfigbackup);
                    logger.Info("Deleted Web.config backup file {0}.", webconfigbackup);
                }
                File.Move(webConfigFile, webconfigbackup);
                logger.Info("Created(Moved) web.config as Web.config backup file {0}.", webconfigbackup);
            }
            try
            {
                logger.Info("About to create updated Web.config file.");
                using (StreamWriter sw = File.CreateText(webConfigFile))
                {
                    sw.Write(xmlText2);
                    sw.Flush();
                    sw.Close();
                }
                logger.Info("Created updated Web.config file.");
            }
            catch (Exception ex)
            {
                // If writing fails, the partial new web.config is deleted and the moved original
                // is moved back into place.
                logger.Error(ex.Message);
                //restore backup
                File.Delete(webConfigFile);
                File.Move(webconfigbackup, webConfigFile);
            }
            logger.Info("About to delete backup Web.config file.");
            // After a successful write the fallback copy still exists and is deleted. After a
            // restore it was moved back, File.Exists is false and nothing is deleted, so no .new
            // file remains either way.
            if (!string.IsNullOrEmpty(webconfigbackup)
                && File.Exists(webconfigbackup))
            {
                logger.Info("Backup Web.config file found.");
                File.Delete(webconfigbackup);
            }
            logger.Info("Deleted backup Web.config file.");
            trace_logger.Exiting();
        }

        /// <summary>
        /// This function removes web.nlog and w3wp.exe.nlog
        /// </summary>
        /// <param name="pstrTargetDirectory"></param>
        private void DeleteNlogFiles(string pstrTargetDirectory)
        {
            trace_logger.Entering();

            logger.Info("Deleting web.nlog from root.");
            // File.Delete does nothing when the file is missing but throws when its folder, such
            // as bin, is missing. The exception reaches the caller's catch, and the deletions
            // after it are skipped.
            File.Delete(Path.Combine(pstrTargetDirectory, "web.nlog"));
            logger.Info("Deleting web.nlog from bin of root.");
            File.Delete(Path.Combine(pstrTargetDirectory, "bin\\web.nlog"));
            //delete w3wp.exe.nlog
            logger.Info("Deleting w3wp.exe.nlog from root.");
            File.Delete(Path.Combine(pstrTargetDirectory, "w3wp.exe.nlog"));
            logger.Info("Deleting w3wp.exe.nlog from bin of root.");
            File.Delete(Path.Combine(pstrTargetDirectory, "bin\\w3wp.exe.nlog"));
            trace_logger.Exiting();
        }

        #region private function to check workflow is installed or not by using XML file
        /// <summary>
        /// Returns true only when the activation file exists, contains /TimerJob/Workflow and has
        /// an Installed attribute equal to "true" ignoring case. "TRUE" gives true, while "yes",
        /// "false" or a missing attribute give false. A malformed file makes LoadXml throw to the
        /// caller.
        /// </summary>
        private bool IsWorkflowInstalled(string wwwRootDirectoryDestination)
        {
            trace_logger.Entering();
            string xmlFileActivationPath = Path.Combine(wwwRootDirectoryDestination, "WFTimerJobActivation.xml");
            logger.Info("WFTimerJobActivation.xml path {0}.", xmlFileActivationPath);
            if (File.Exists(xmlFileActivationPath))
            {
                logger.Info("WFTimerJobActivation.xml found at path {0}.", xmlFileActivationPath);
                XmlDocument xmlFileActivation = new XmlDocument();
                xmlFileActivation.XmlResolver = null;
                xmlFileActivation.LoadXml(File.ReadAllText(xmlFileActivationPath));
                logger.Info("About to find /TimerJob/Workflow node in WFTimerJobActivation.xml");
                XmlNode WorkflowNode = xmlFileActivation.SelectSingleNode("/TimerJob/Workflow");
                if (WorkflowNode != null)
                {
                    logger.Info("Found /TimerJob/Workflow node in WFTimerJobActivation.xml");
                    logger.Info("About to find Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml");
                    XmlAttribute InstalledAttribute = WorkflowNode.Attributes["Installed"];
                    if (InstalledAttribute != null)
                    {
                        logger.Info("Found Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml");
                        string val = InstalledAttribute.Value.ToString();
                        logger.Info("Value of Installed attribute - {0}", val);
                        if (string.Compare("true", val, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            logger.Info("Installed attribute is true, so not running TimerJob Activation Code.");
                            // The early return skips the Exiting trace call below, which is logged
                            // only on the false path.
                            return true;
                        }
                    }
                    else
                    {
                        logger.Info("Not found Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml. Running TimerJob Activation code now.");
                    }
                }
            }
            trace_logger.Exiting();
            return false;
        }
        #endregion
    }
}

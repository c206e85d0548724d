/*
 * Server-wide cleanup comes first and outside the elevated block: the ApplicationPages DLL is
 * removed from the GAC, and the five .nlog copies that installation placed are deleted, each under
 * an SVCoreUtility impersonator. The per-zone work then runs through RunWithElevatedPrivileges,
 * where each zone's WFTimerJobActivation.xml serves as the manifest of files to delete. Unlike
 * deactivation, no Installed check is made, so any zone that still has an activation file is
 * cleaned. Failures are logged at several levels: per file, per zone folder, per step, and finally
 * in one outer handler that ends the run.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Runtime.InteropServices;
using ZenteVex.SVCore;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.EnterpriseServices.Internal;
using Microsoft.Win32;
using System.Security;

namespace ZenteVex.SharePoint.SPTimerJob
{

    /// <summary>
    /// Timer job that undoes installation: removes the GAC assembly and logging files, then, per
    /// zone, deletes every file listed in the activation file, the activation file itself and the
    /// zentevex folder.
    /// </summary>
    [Guid("15F8A65A-35D4-490F-9904-A889A52CD769")]
    public class WFTimerJobFeatureUninstallation : SPJobDefinition
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        public static string JobName = "Workflow Timer Job- Feature uninstallation";

        /// <summary>
        /// SharePoint rebuilds persisted job definitions through a parameterless constructor, so
        /// this one must exist even though it sets nothing.
        /// </summary>
        public WFTimerJobFeatureUninstallation()
        {

        }
        public WFTimerJobFeatureUninstallation(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// No specific server and SPJobLockType.None, so no job lock is taken; Title repeats the
        /// job name.
        /// </summary>
        public WFTimerJobFeatureUninstallation(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            this.Title = jobName;
        }

        /// <summary>
        /// The GAC removal and .nlog deletion share the outer try with the zone loop, so an
        /// exception escaping either of them would skip all zone cleanup.
        /// </summary>
        public override void Execute(Guid targetInstanceId)
        {
            SPSecurity.CodeToRunElevated elevatedCode = null;

            trace_logger.Entering();

            try
            {
                #region Remove MS SharePoint application pages dll from GAC
                UninstallMicrosoftSharePointApplicationPagesDLLFromGAC();
                #endregion

                #region deleting nlog files
                logger.Info("Deleting nlog files.");
                try
                {
                    // A missing folder makes one File.Delete throw and skips the remaining
                    // deletions in DeleteNlogFiles; the error is logged, and zone cleanup still
                    // runs.
                    this.DeleteNlogFiles();
                    logger.Info("Deleted.");
                }
                catch (Exception ex)
                {
                    logger.Error("Error occured:" + ex.StackTrace + ex);
                }

                #endregion

                // elevatedCode was just set to null, so the delegate is built on every Execute
                // call.
                if (elevatedCode == null)
                {
                    elevatedCode = new SPSecurity.CodeToRunElevated(delegate
                    {
                        // loop through each SPIISSetting in current webApplication
                        logger.Info("Web app found.");
                        string wwwRootDirectoryDestination = string.Empty;
                        foreach (var settingPair in WebApplication.IisSettings)
                        {
                            // Any exception reading a zone's path is logged, and only that zone is
                            // skipped.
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

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("www root destination in virtual directory: " + wwwRootDirectoryDestination);
                            }

                            string siteName = wwwRootDirectoryDestination.Substring(wwwRootDirectoryDestination.LastIndexOf(@"\") + 1);

                            string hiveFolderPath = string.Empty;

                            hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);

                            string xmlFileActivationPath = Path.Combine(wwwRootDirectoryDestination, "WFTimerJobActivation.xml");

                            //now reading from current site's root directory where files are to be deleted..
                            if (File.Exists(xmlFileActivationPath))
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Activation file found at: " + xmlFileActivationPath);
                                }
                                string xmlText = File.ReadAllText(xmlFileActivationPath);

                                XmlDocument xmlFileActivation = new XmlDocument();
                                // With XmlResolver set to null, the loader resolves no external
                                // DTDs or entities referenced by the file.
                                xmlFileActivation.XmlResolver = null;

                                xmlFileActivation.LoadXml(xmlText);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Xml file: " + xmlText);
                                }

                                #region Deleting files
                                // Each File entry's Path attribute names one file to delete, used
                                // exactly as written. An empty or absent Files list skips straight
                                // to deleting the activation file.
                                XmlNodeList xmlNodelist = xmlFileActivation.SelectNodes("/TimerJob/Files/File");
                                string path = string.Empty;
                                if (xmlNodelist != null && xmlNodelist.Count > 0)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Xml node collection found for all the files.");
                                        logger.Debug("Node count: " + xmlNodelist.Count);
                                    }
                                    foreach (XmlNode node in xmlNodelist)
                                    {
                                        // Each entry has its own try, so a missing Path attribute,
                                        // a locked file or a missing folder is logged and the loop
                                        // moves on; File.Delete on a file that is already gone
                                        // raises no error.
                                        try
                                        {
                                            path = node.Attributes["Path"].Value.ToString();
                                            File.Delete(path);
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("File deleted: " + path);
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            logger.Error("Error occurred while deleting the file: " + path);
                                        }
                                    }

                                }
                                #endregion
                                try
                                {
                                    logger.Info("About to delete: {0}", xmlFileActivationPath);
                                    // The activation file is deleted before the folder. If the
                                    // folder delete then fails, the file is already gone, so a
                                    // later run skips this zone and leaves the folder.
                                    File.Delete(xmlFileActivationPath);
                                    string zentevexRootFolder = Path.Combine(wwwRootDirectoryDestination, "zentevex");
                                    if (Directory.Exists(zentevexRootFolder))
                                    {
                                        logger.Info("About to delete directory: {0}", zentevexRootFolder);
                                        // Recursive delete of the folder and everything in it; a
                                        // locked file throws and is logged below.
                                        Directory.Delete(zentevexRootFolder, true);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Error("Error occurred while deleting root folders.{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                                }

                            }
                        }
                    });
                }
                // Exceptions raised in the delegate come back through this call to the outer
                // catch, ending the loop for any zones not yet visited.
                SPSecurity.RunWithElevatedPrivileges(elevatedCode);

            }
            catch (Exception ex)
            {
                // Logs the message, a newline and the stack trace, then Execute returns normally
                // without rethrowing.
                logger.Error("Error occurred while executing the feature for uninstalling the web application feature.{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
            }
            trace_logger.Exiting();

        }

        /// <summary>
        /// Removes the assembly found at the setup config\bin path from the GAC with
        /// Publish.GacRemove; when the DLL file is absent nothing is removed.
        /// </summary>
        private void UninstallMicrosoftSharePointApplicationPagesDLLFromGAC()
        {
            trace_logger.Entering();
            // The impersonator is disposed when the using block ends, so the GAC removal runs
            // under it.
            using (ISVCoreImpersonator oimp = SVCoreUtility.GetSharePointImpersonator())
            {
                string hiveFolderPath = string.Empty;

                hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(@"config\bin", 15);
                // Failures from GacRemove are logged and swallowed, so Execute goes on to the
                // .nlog deletion.
                try
                {
                    string msSharePointApplicationPagesDLLPath = Path.Combine(hiveFolderPath, "Microsoft.SharePoint.ApplicationPages.dll");
                    logger.Info("DLL path in Hive: {0}.", msSharePointApplicationPagesDLLPath);
                    if (File.Exists(msSharePointApplicationPagesDLLPath))
                    {
                        logger.Info("DLL '{0}'.exists.", msSharePointApplicationPagesDLLPath);
                        Publish p = new Publish();
                        p.GacRemove(msSharePointApplicationPagesDLLPath);
                        logger.Info("'{0}' uninstalled from GAC.", msSharePointApplicationPagesDLLPath);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("An exception occured while installing Microsoft.SharePoint.ApplicationPages.dll in GAC: {0}\nStacktrace: {1}.", ex.Message, ex.StackTrace);
                }
            }
            trace_logger.Exiting();
        }
        /// <summary>
        /// Deletes the same five .nlog destinations that the installation job's copy step writes,
        /// under the impersonator. File.Delete ignores missing files but throws on a missing
        /// folder, which skips the rest.
        /// </summary>
        private void DeleteNlogFiles()
        {
            trace_logger.Entering();

            using (ISVCoreImpersonator oimp = SVCoreUtility.GetSharePointImpersonator())
            {
                string hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                logger.Info("Hive path is:" + hiveFolderPath);
                logger.Info("Deleting owstimer.exe.nlog from bin");
                File.Delete(Path.Combine(hiveFolderPath, "BIN\\OWSTIMER.exe.nlog"));
                logger.Info("Deleting web.nlog from ISAPI");
                File.Delete(Path.Combine(hiveFolderPath, "ISAPI\\web.nlog"));
                logger.Info("Deleting web.nlog from template\\layouts");
                File.Delete(Path.Combine(hiveFolderPath, "TEMPLATE\\LAYOUTS\\web.nlog"));
                logger.Info("Deleting w3wp.exe.nlog from template\\layouts");
                File.Delete(Path.Combine(hiveFolderPath, "TEMPLATE\\LAYOUTS\\w3wp.exe.nlog"));

                RegistryKey hklm = Registry.LocalMachine;
                // InetStp's InstallPath value is the IIS install folder, where installation placed
                // the w3wp.exe.nlog copy.
                RegistryKey regiKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                string pstrexepath = string.Empty;
                if (regiKey != null)
                {
                    logger.Info("Registry is not null.");
                    pstrexepath = regiKey.GetValue("InstallPath").ToString();
                }
                regiKey.Close();
                logger.Info("Deleting w3wp.exe.nlog from inetsrv.");
                File.Delete(Path.Combine(pstrexepath, "w3wp.exe.nlog"));
            }
            trace_logger.Exiting();
        }

    }


}

/*
 * Prepares a server for the workflow components in two independent steps. CopyNlogFiles copies
 * .nlog files from WorkflowRoot\NlogFiles under the versioned setup folder into its BIN, ISAPI and
 * TEMPLATE\LAYOUTS subfolders and into the IIS install folder.
 * InstallMicrosoftSharePointApplicationPagesDLLToGAC then puts
 * Microsoft.SharePoint.ApplicationPages.dll from the setup config\bin folder into the GAC. Each
 * step runs under the impersonator from SVCoreUtility and catches its own exceptions, so a failed
 * copy does not stop the GAC install. The five copy destinations match the files the
 * uninstallation job deletes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using ZenteVex.SVCore;
using System.EnterpriseServices.Internal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.Win32;

namespace ZenteVex.SharePoint.SPTimerJob
{
    [Guid("02ec3eda-ecf3-470c-8283-ba98e04a08e0")]
    public class WFTimerJobFeatureInstallation : SPJobDefinition
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        public static string JobName = "Workflow Timer Job- Feature installation";

        /// <summary>
        /// SharePoint rebuilds persisted job definitions through a parameterless constructor, so
        /// this one must exist even though it sets nothing.
        /// </summary>
        public WFTimerJobFeatureInstallation()
        {

        }

        /// <summary>
        /// No specific server and SPJobLockType.None, so no job lock is taken; Title repeats the
        /// job name.
        /// </summary>
        public WFTimerJobFeatureInstallation(string pstrJobName, SPWebApplication pobjWebApplication)
            : base(pstrJobName, pobjWebApplication, null, SPJobLockType.None)
        {
            this.Title = pstrJobName;
        }

        /// <summary>
        /// This is the overriden method to execute the timer job code for installing the web application feature.
        /// </summary>
        /// <param name="pobjTargetInstanceId"></param>
        public override void Execute(Guid pobjTargetInstanceId)
        {
            trace_logger.Entering();


            #region Copy nlog files.
            logger.Info("Going to copy nlog files.");
            // Copies run in sequence, so the first failing copy, such as a missing source file or
            // folder, skips every copy after it; the error is logged and the GAC install still
            // runs.
            try
            {
                CopyNlogFiles();
                logger.Info("Copied.");
            }
            catch (Exception ex)
            {
                logger.Error("Error occured:" + ex.StackTrace, ex);
            }
            #endregion

            InstallMicrosoftSharePointApplicationPagesDLLToGAC();

            trace_logger.Exiting();

        }

        private void InstallMicrosoftSharePointApplicationPagesDLLToGAC()
        {
            trace_logger.Entering();

            #region Install application pages DLL in GAC in timer job
            // The impersonator is disposed at the end of the using block, so only the GAC install
            // runs under it.
            using (ISVCoreImpersonator oimp = SVCoreUtility.GetSharePointImpersonator())
            {
                string hiveFolderPath = string.Empty;
                hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(@"config\bin", 15);

                try
                {
                    string msSharePointApplicationPagesDLLPath = Path.Combine(hiveFolderPath, "Microsoft.SharePoint.ApplicationPages.dll");
                    logger.Info("DLL path in Hive: {0}.", msSharePointApplicationPagesDLLPath);
                    // When the DLL is not in config\bin, nothing is installed, and only the path
                    // is logged.
                    if (File.Exists(msSharePointApplicationPagesDLLPath))
                    {
                        logger.Info("DLL '{0}'.exists.", msSharePointApplicationPagesDLLPath);
                        // Publish.GacInstall from System.EnterpriseServices.Internal installs the
                        // assembly at the given file path into the global assembly cache.
                        Publish p = new Publish();
                        p.GacInstall(msSharePointApplicationPagesDLLPath);
                        logger.Info("'{0}' installed in GAC.", msSharePointApplicationPagesDLLPath);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("An exception occured while installing Microsoft.SharePoint.ApplicationPages.dll in GAC: {0}\nStacktrace: {1}.", ex.Message, ex.StackTrace);
                }
            }
            #endregion

            trace_logger.Exiting();
        }

        private void CopyNlogFiles()
        {
            trace_logger.Entering();
            string hiveFolderPath = string.Empty;

            using (ISVCoreImpersonator oimp = SVCoreUtility.GetSharePointImpersonator())
            {
                hiveFolderPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                logger.Info("Hive path is:" + hiveFolderPath);
                // All sources come from this one folder; web.nlog and w3wp.exe.nlog are each
                // copied to more than one destination.
                string nlogFilesFolderPath = Path.Combine(hiveFolderPath, "WorkflowRoot\\NlogFiles");
                //copy OWSTIMER.exe.nlog From Hive Path to in Bin folder of hive
                logger.Info("Copying owstimer.exe.nlog to bin");
                // The true argument overwrites existing copies, so reruns replace earlier files
                // instead of failing.
                File.Copy(Path.Combine(nlogFilesFolderPath, "OWSTIMER.exe.nlog"), Path.Combine(hiveFolderPath, "BIN\\OWSTIMER.exe.nlog"), true);
                //copy web.nlog From Hive Path to in ISAPI folder of hive
                logger.Info("Copying web.nlog to ISAPI");
                File.Copy(Path.Combine(nlogFilesFolderPath, "web.nlog"), Path.Combine(hiveFolderPath, "ISAPI\\web.nlog"), true);
                //copy web.nlog From Hive Path to in Template\Layouts folder of hive
                logger.Info("Copying web.nlog to template\\layouts");
                File.Copy(Path.Combine(nlogFilesFolderPath, "web.nlog"), Path.Combine(hiveFolderPath, "TEMPLATE\\LAYOUTS\\web.nlog"), true);
                //copy w3wp.exe.nlog From Hive Path to in Template\Layouts folder of hive
                logger.Info("Copying w3wp.exe.nlog to template\\layouts");
                File.Copy(Path.Combine(nlogFilesFolderPath, "w3wp.exe.nlog"), Path.Combine(hiveFolderPath, "TEMPLATE\\LAYOUTS\\w3wp.exe.nlog"), true);

                RegistryKey hklm = Registry.LocalMachine;
                // InetStp's InstallPath value is the IIS install folder where w3wp.exe lives, so
                // the w3wp.exe.nlog copy sits next to the worker process executable.
                RegistryKey regiKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                string pstrexepath = string.Empty;
                if (regiKey != null)
                {
                    logger.Info("Registry is not null.");
                    pstrexepath = regiKey.GetValue("InstallPath").ToString();
                }
                regiKey.Close();
                //copy w3wp.exe.nlog From Hive Path to the IIS InetSrv folder
                logger.Info("Copying w3wp.exe.nlog to inetsrv.");
                File.Copy(Path.Combine(nlogFilesFolderPath, "w3wp.exe.nlog"), Path.Combine(pstrexepath, "w3wp.exe.nlog"), true);

            }
            trace_logger.Exiting();
        }


    }
}

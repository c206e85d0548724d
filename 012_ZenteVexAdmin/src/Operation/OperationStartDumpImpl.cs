/*
 * Starts a debug dump: it removes the old zentevex.log, runs the install-debug operation, then
 * turns logging on under the installation directory. The log path comes from the ZenteVex registry
 * key and its CurrentVersion subkey. When that key is absent,
 * SVCoreUtility.GetInstallationDirectory supplies the directory instead. The verbose flag given to
 * the constructor controls both the progress messages printed here and the value passed to
 * EnableLogging.
 */
#define IN_SVTOOL

using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Net.Mail;
using System.IO;
using System.Data.OleDb;
using RaltaFen.DataAccessLayer;
using ZenteVex.WorkFlow;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.Win32;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Handle the start dump operation.
    /// </summary>
    public class OperationStartDumpImpl : OperationLoggingCommon, ZenteVex.Admin.Operation.IOperation
    {
        // inputs
        bool verbose;

        /// <summary>
        /// Constructor
        /// </summary>
        public OperationStartDumpImpl(bool v)
        {
            this.verbose = v;
        }

        /// <summary>
        /// Execute the operation.
        /// </summary>
        public void Execute()
        {
            // The old log is deleted first, so the file written after EnableLogging starts empty
            // instead of extending earlier output.
            ClearSVLogFile();
            OperationInstallDebugImpl installDebugOperation = new OperationInstallDebugImpl(null);
            installDebugOperation.Execute();
            EnableLogging(SVCore.SVCoreUtility.GetInstallationDirectory(), "std", true, verbose, null, false, false, "Debug", false, null);
        }

        /// <summary>
        /// Delete the log file before starting a new logging process.
        /// </summary>
        private void ClearSVLogFile()
        {
            // OpenSubKey with one argument opens the key read-only and returns null when the key
            // does not exist, which selects the else branch.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex");
            string installationDirectory = null;
            if (key != null)
            {
                if (verbose)
                {
                    Console.WriteLine("startdump: Opened the ZenteVex registry key.");
                }

                string version = (string)key.GetValue("CurrentVersion");

                if (version != null)
                {
                    // The subkey is named by the CurrentVersion value, so the settings read below
                    // belong to the current installed version.
                    Microsoft.Win32.RegistryKey versionedKey = key.OpenSubKey(version);
                    if (versionedKey != null)
                    {
                        string configFile = (string)versionedKey.GetValue("ConfigFile");
                        if (configFile != null && configFile.Length > 0)
                        {
                            FileInfo configFileInfo = new FileInfo(configFile);
                            DirectoryInfo configDirInfo = configFileInfo.Directory;
                            string filterConfigDir = configDirInfo.FullName;
                        }
                        if (versionedKey.GetValue("InstallDirectory") != null)
                        {
                            installationDirectory = versionedKey.GetValue("InstallDirectory").ToString();
                            if (verbose)
                            {
                                Console.WriteLine("startdump: Adding logging directives to '" + installationDirectory + "'.");
                            }
                        }
                        versionedKey.Close();
                    }
                }

                // If InstallDirectory was not found, the path becomes "\logs\zentevex.log",
                // relative to the current drive root.
                string fileToDelete = installationDirectory + "\\logs\\zentevex.log";
                try
                {
                    // File.Delete does not throw for a missing file, and other failures such as a
                    // locked file or denied access are ignored so the dump still starts.
                    File.Delete(fileToDelete);
                }
                catch(Exception)
                {
                }
            }
            else
            {
                // This branch is used only when the ZenteVex registry key itself is missing; a
                // present key without CurrentVersion or InstallDirectory takes the first branch
                // instead.
                string fileToDelete = SVCoreUtility.GetInstallationDirectory() + "\\logs\\zentevex.log";
                try
                {
                    File.Delete(fileToDelete);
                }
                catch(Exception)
                {
                    ;
                }
            }
        }
    }
}

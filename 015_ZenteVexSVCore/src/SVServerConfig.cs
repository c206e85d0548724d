/*
 * Lists configuration file paths recorded in the local machine registry. While running under the
 * application pool identity, it reads CurrentVersion from Software\ZenteVex, opens the subkey with
 * that name and reads ConfigFile0, ConfigFile1 and so on in order. Each non-empty value it finds
 * is collected. A missing key or value along the way gives a shorter or empty array rather than
 * null.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Security.Policy;
using Microsoft.Win32;
using System.Security.Principal;

namespace ZenteVex.SVCore
{
    /// <summary>
    /// Summary description for SVServerConfig.
    /// </summary>
    public class SVServerConfig
    {
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Get Configuration Paths
        /// </summary>
        /// <returns></returns>
        public static string[] GetConfigurationPaths()
        {
            trace_logger.Entering();
            string[] result = new string[0];
            ArrayList r = new ArrayList();
            logger.Info("About to assume AppPool identity.");
            // The registry keys are opened and read inside this block, after AssumeAppPoolIdentity
            // has run and before the object it returned is disposed.
            using (RevertToAppPool rwi = SVCoreUtility.AssumeAppPoolIdentity())
            {
                logger.Info("Assumed AppPool identity.");
                logger.Info(@"About to open Software\ZenteVex registry key.");
                // OpenSubKey returns null when the key does not exist, which skips straight to
                // returning an empty array.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex");
                logger.Info(@"Opened Software\ZenteVex registry key.");
                if (key != null)
                {
                    logger.Info("About to check the CurrentVersion.");
                    if (key.GetValue("CurrentVersion") != null)
                    {
                        logger.Info("CurrentVersion was non-null.");
                        string currentVersion = key.GetValue("CurrentVersion").ToString();
                        logger.Info("Got the CurrentVersion.");
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("CurrentVersion: {0}", currentVersion);
                        }
                        if (currentVersion != null && currentVersion.Length > 0)
                        {
                            logger.Info("Version was non-null.");
                            logger.Info("About to get the current version.");
                            // The version text is used directly as a subkey name, so a
                            // CurrentVersion of "5" opens Software\ZenteVex\5.
                            RegistryKey subkey = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex\" + currentVersion);
                            logger.Info("Got the current version.");
                            if (subkey != null)
                            {
                                logger.Info("Version key was non-null.");
                                int i = 0;
                                // Numbering must be contiguous, because the loop stops at the
                                // first ConfigFileN that is absent. With ConfigFile0="a.xml",
                                // ConfigFile1="" and ConfigFile2="b.xml", the result is
                                // {"a.xml","b.xml"}: the empty value is skipped but still advances
                                // i. If ConfigFile1 were absent, ConfigFile2 would never be read.
                                while (true)
                                {
                                    if (subkey.GetValue("ConfigFile" + i) != null)
                                    {
                                        logger.Info("ConfigFile key was non-null.");
                                        logger.Info("About to get the config file value.");
                                        string path = subkey.GetValue("ConfigFile" + i).ToString();
                                        logger.Info("Got the config file value.");
                                        if (path != null && path.Length > 0)
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.Debug("Got config file: {0}", path);
                                            }
                                            r.Add(path);
                                        }
                                        i++;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                subkey.Close();
                            }
                        }
                    }
                    key.Close();
                }
            }
            // ToArray with typeof(string) builds a string[] that keeps the order in which the
            // values were read.
            result = (string[])r.ToArray(typeof(string));
            trace_logger.Exiting();
            return result;
        }
    }
}

using Microsoft.Win32;
using ZenteVex.SVCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CodePlex.SharePointInstaller.Resources;
using System.Runtime.InteropServices;

using System.Windows.Forms;
namespace CodePlex.SharePointInstaller
{
    /// <summary>
    /// Handles all registry operations required by Workflow Installer.
    /// </summary>
    public class RegistryManager
    {
        /// <summary>
        /// Logger of registry manager class
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Trace Logger of Registry Manager Class
        /// </summary>
        static private SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #region Added for ALLUSERPROFILE Path
        /// <summary>
        /// Constant for <summary>CSIDL_COMMON_STARTMENU</summary>.
        /// </summary>
        private const int CSIDL_COMMON_STARTMENU = 22;

        /// <summary>
        /// Method to get special path
        /// </summary>
        /// <param name="hwndOwner">Window Handle</param>
        /// <param name="lpszPath">String Builder Path<</param>
        /// <param name="nFolder">Folder Index</param>
        /// <param name="fCreate">Boolean to indicate creation status<</param>
        /// <returns></returns>
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner, [Out] StringBuilder lpszPath, int nFolder, bool fCreate);
        #endregion

        /// <summary>
        /// Returns ALLUSERPROFILE Folder Path
        /// </summary>
        /// <returns>ALLUSERPROFILE Folder Path</returns>
        public static string GetAllUserProfileStartMenuPath()
        {
            // 260 characters is the MAX_PATH buffer size that SHGetSpecialFolderPath expects the
            // caller to supply.
            var path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path, CSIDL_COMMON_STARTMENU, false);
            string startMenuPath = path.ToString();

            // Remove the trailing slash if it exists.
            if (startMenuPath.EndsWith(@"\"))
            {
                startMenuPath = startMenuPath.Substring(0, startMenuPath.Length - 1);
            }

            // Dropping the last path segment turns the common Start Menu folder into its parent,
            // the all-users profile folder. This throws if the returned path has no backslash, for
            // example when the shell call fails and leaves the buffer empty.
            startMenuPath = startMenuPath.Substring(0, startMenuPath.LastIndexOf(@"\"));

            logger.Info("Got ALLUSERPROFILE path :" + startMenuPath);

            return startMenuPath;
        }

        /// <summary>
        /// Sets RaltaFen Information to Registry.
        /// </summary>
        /// <param name="pstrKeyName">Key Name e.g.ActiveWeb, MOSS etc</param>
        /// <param name="pstrKeyValue">Key Value e.g. 1, officeserver etc</param>
        public static void SetKey(string pstrKeyName, string pstrKeyValue)
        {
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.RegistryPath, true);
            RegistryKey oReg = null;
            // The key is created when absent, so the first setting written during an install also
            // creates the product key.
            if (oRegSVW == null)
            {
                oReg = Registry.LocalMachine.CreateSubKey(CommonUIStrings.RegistryPath);
            }
            else
            {
                oReg = oRegSVW;
            }

            oReg.SetValue(pstrKeyName, pstrKeyValue);
        }

        public static void SetKeyForLegacy(string pstrKeyPath, string pstrKeyName, string pstrKeyValue)
        {
            trace_logger.Entering();
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(pstrKeyPath, true);
            RegistryKey oReg = null;
            if (oRegSVW == null)
            {
                oReg = Registry.LocalMachine.CreateSubKey(pstrKeyPath);
            }
            else
            {
                oReg = oRegSVW;
            }

            oReg.SetValue(pstrKeyName, pstrKeyValue);
            trace_logger.Exiting();
        }

        /// <summary>
        /// Replaces the Old Configuration file path with new after successful upgrade
        /// </summary>
        /// <param name="pstrOldConfigFilePath">Old Configuration Path</param>
        /// <param name="pstrNewConfigFilePath">New Configuration Path</param>
        /// <param name="pstrWebIdentifier">WebIdentified requiring update</param>
        public static void ReplaceConfigFilePath(string pstrOldConfigFilePath, string pstrNewConfigFilePath, string pstrWebIdentifier)
        {
            trace_logger.Entering();
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.OldRegistryPath, true);
            if (oRegSVW != null)
            {
                // GetValue returns null when CurrentVersion is missing, and ToString then throws
                // before the null check on the next line can take effect.
                string strCurrentVersion = oRegSVW.GetValue("CurrentVersion").ToString();
                if (strCurrentVersion != null)
                {
                    RegistryKey oRegRegVersion = oRegSVW.OpenSubKey(strCurrentVersion, true);
                    if (oRegRegVersion != null)
                    {
                        int counter = 0;

                        string strWI = null;
                        string strCF = null;
                        // Indexed pairs are scanned from WebIdentifier0 upward and the scan stops
                        // at the first missing index, so entries after a gap are never checked.
                        // Only the first matching pair is rewritten.
                        while ((strWI = (string)oRegRegVersion.GetValue("WebIdentifier" + counter.ToString())) != null)
                        {
                            strCF = (string)oRegRegVersion.GetValue("ConfigFile" + counter.ToString());
                            // A WebIdentifier with no matching ConfigFile value gives a null
                            // strCF, and this call then throws.
                            if (strCF.Equals(pstrOldConfigFilePath) && strWI.Equals(pstrWebIdentifier))
                            {
                                logger.Info(@"Got Entry Replacing with new path");
                                oRegRegVersion.SetValue("ConfigFile" + counter.ToString(), pstrNewConfigFilePath);
                                break;
                            }
                            counter++;
                        }

                        // The unnumbered default pair is checked separately from the indexed ones,
                        // so a matching default entry is updated even when an indexed entry was
                        // already replaced. If either default value is absent, the default pair
                        // is skipped.
                        string strWIDefault = (string)oRegRegVersion.GetValue("WebIdentifier");
                        string strCFDefault = (string)oRegRegVersion.GetValue("ConfigFile");

                        if (strCFDefault != null && strWIDefault != null && strCFDefault.Equals(pstrOldConfigFilePath) && strWIDefault.Equals(pstrWebIdentifier))
                        {
                            logger.Info(@"Got Default Config Entry Replacing with new path");
                            oRegRegVersion.SetValue("ConfigFile", pstrNewConfigFilePath);
                        }
                    }
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Gets a Key value from the registry.
        /// </summary>
        /// <param name="pstrKeyName"></param>
        /// <returns></returns>
        public static string GetKey(string pstrKeyName)
        {
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.RegistryPath, true);
            // This throws when the product key or the named value is missing, so callers must
            // first confirm both exist, for example with ToolsInstalled.
            return oRegSVW.GetValue(pstrKeyName).ToString();
        }
        /// <summary>
        /// Deletes the RaltaFen Key from the registry e.g. when uninstalled.
        /// </summary>
        public static void DeleteAllKeys()
        {
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.RegistryPath, true);
            if (oRegSVW != null)
            {
                // The whole tree, including any subkeys, is removed, and only when the key exists.
                Registry.LocalMachine.DeleteSubKeyTree(CommonUIStrings.RegistryPath);
            }
        }
        /// <summary>
        /// Checks if Talberen Components Are Installed.
        /// </summary>
        /// <returns>True/ False</returns>
        public static Boolean ToolsInstalled()
        {
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.RegistryPath, true);
            if (oRegSVW == null)
            {
                return false;
            }
            return true;
        }
        public static Double RequiredDotNetFramework()
        {
            logger.Info("Going to check version of dotnet required");
            Double reqdversion = 3.5;
            string is64 = string.Empty;
            // IntPtr.Size reflects the bitness of this process, not of the operating system, so a
            // 32-bit build on a 64-bit server takes the 32-bit path.
            if (IntPtr.Size == 8)
            {
                is64 = "64bit";
                logger.Info("CPU is 64 bit");
            }

            if (IntPtr.Size == 4)
            {
                is64 = "32bit";
                reqdversion = 2;
                logger.Info("CPU is 32 bit");
            }

            if (is64 == "64bit")
            {
                // A 64-bit process reports 3.5 only when the detected release starts with "14"; an
                // empty result from GetSharepoinVersion falls to the 2007 branch and returns 2.
                if (GetSharepoinVersion().StartsWith("14"))
                {
                    reqdversion = 3.5;
                    logger.Info("CPU is 64 bit with Sharepoint 2010");
                }
                else
                {
                    reqdversion = 2;
                    logger.Info("CPU is 64 bit with Sharepoint 2007");
                }
            }
            else
            {
                logger.Info("CPU is 32 bit so SP must be 2007");
                reqdversion = 2;
            }
            logger.Info("Going to return:" + reqdversion);
            return reqdversion;
        }

        public static string GetSharepoinVersion()
        {
            String iversion = String.Empty;
            string strPath32bit = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\12.0";
            string strPath64bit = "SOFTWARE\\Microsoft\\Shared Tools\\Web Server Extensions\\14.0";

            try
            {
                object regValue = null;

                // 64bit
                RegistryKey local_machine_regkey_64bit = Registry.LocalMachine.OpenSubKey(strPath64bit);

                if (local_machine_regkey_64bit != null)
                {

                    // If 2010 Node is available then it means SP is 2010.
                    object isInstalled_64bit = local_machine_regkey_64bit.GetValue("SharePoint");
                    if (isInstalled_64bit != null)
                    {
                        if (isInstalled_64bit.Equals("Installed"))
                        {
                            regValue = "14.0.0.0";
                            iversion = regValue.ToString();
                        }
                    }
                }

                //32bit
                RegistryKey local_machine_regkey_32bit = Registry.LocalMachine.OpenSubKey(strPath32bit);
                // The 12.0 key is read after the 14.0 key and overwrites iversion when a
                // qualifying 2007 build is found, so a server with both installed reports the 12.0
                // version.
                if (local_machine_regkey_32bit != null)
                {
                    // Minimum 2007 Version required is 12.0.6219.1000. We need to check this.
                    object isInstalled_32bit = local_machine_regkey_32bit.GetValue("SharePoint");
                    if (isInstalled_32bit != null)
                    {
                        if (isInstalled_32bit.Equals("Installed"))
                        {
                            regValue = local_machine_regkey_32bit.GetValue("Version");
                            if (regValue != null)
                            {
                                string IisMaj = regValue.ToString();
                                // Version strings are assumed to start with a fixed
                                // seven-character prefix, so removing it leaves the build number;
                                // for example "12.0.0.6219" becomes "6219". A differently shaped
                                // value makes Convert.ToInt32 throw, and the catch below then
                                // returns the 14.0 result or an empty string.
                                IisMaj = IisMaj.Remove(0, 7);
                                if (Convert.ToInt32(IisMaj) >= 6219)
                                {
                                    iversion = regValue.ToString();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return iversion;
        }

        /// <summary>
        /// Looks up the registry for the latest version of RaltaFen
        /// </summary>
        /// <returns></returns>
        public static string GetOldWorkflowInstalledVersion()
        {
            string strVersion = null;

            //Get SiS Registry Path Key
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.OldRegistryPath, true);
            //Check if really Exists
            if (oRegSVW != null)
            {
                // A present key without CurrentVersion makes ToString throw; when the key is
                // absent, null is returned.
                strVersion = oRegSVW.GetValue("CurrentVersion").ToString();
                oRegSVW.Close();
            }
            return strVersion;
        }

        /// <summary>
        /// Gets the Failure Point value of Old RaltaFen
        /// </summary>
        /// <returns>A positive int value if everything went well else 0</returns>
        public static int ValueOfOldInstalledVersionFailurePoint()
        {
            trace_logger.Entering();
            int iUpgradeFailurePoint = 0;

            //Get SiS Registry Path Key
            RegistryKey oRegSVW = Registry.LocalMachine.OpenSubKey(CommonUIStrings.OldRegistryPath, true);
            //Check if really Exists
            if (oRegSVW != null)
            {
                object objFailurePoint = oRegSVW.GetValue("Upgrade");
                if (objFailurePoint != null)
                {
                    // The stored value must be convertible to an integer; a missing value leaves
                    // the result at 0, which callers treat as no failure point.
                    iUpgradeFailurePoint = Convert.ToInt32(objFailurePoint);
                    oRegSVW.Close();
                }
            }
            logger.Info("Failure Point Value:{0} ", iUpgradeFailurePoint);
            trace_logger.Exiting();
            return iUpgradeFailurePoint;
        }

        /// <summary>
        /// Creates Duplicate of a registry key. Useful in scenarios where the existing key needs to be renamed
        /// </summary>
        /// <param name="pstrExistingKeyName">Existing Key Name</param>
        /// <param name="pstrDuplicateKeyName">Duplicate  Key Name</param>
        public static void CreateDuplicateRegistry(string pstrExistingKeyName, string pstrDuplicateKeyName)
        {
            trace_logger.Entering();
            logger.Info("Creating Duplicate of key: {0} with name: {1}", pstrExistingKeyName, pstrDuplicateKeyName);

            //Get Existing Key
            RegistryKey existingKey = Registry.LocalMachine.OpenSubKey(pstrExistingKeyName, true);
            //Check if Exists
            if (existingKey != null)
            {
                // CreateSubKey opens the target if it already exists, so values with the same
                // names are overwritten and any other values already there are kept.
                RegistryKey duplicateKey = Registry.LocalMachine.CreateSubKey(pstrDuplicateKeyName);

                //Get Keys Name And Values in old Version
                string[] existingKeyNames = existingKey.GetValueNames();

                //Set Keys In New Version
                foreach (string strKeyName in existingKeyNames)
                {
                    // Values are copied through GetValue and SetValue without a value kind, so the
                    // value type is inferred from the returned object and may not match the
                    // source.
                    duplicateKey.SetValue(strKeyName, existingKey.GetValue(strKeyName));
                    logger.Info("Copied key: {0} with value: {1}", strKeyName, existingKey.GetValue(strKeyName));
                }

                //Copy Sub Keys in old Version
                string[] strSubKeyNameOldVersion = existingKey.GetSubKeyNames();

                //Set Sub Keys in new version
                foreach (string strSKeyName in strSubKeyNameOldVersion)
                {
                    //Create Sub Key In New Version
                    RegistryKey oRegSKeyNewVersion = duplicateKey.CreateSubKey(strSKeyName);
                    logger.Info("Created sub key: {0}", strSKeyName);

                    //Set Keys and Values In Sub Key of Subkey Present In Old Version
                    RegistryKey oRegSKeyOldVersion = existingKey.OpenSubKey(strSKeyName);
                    String[] regSKeyOldVersionNames = oRegSKeyOldVersion.GetValueNames();
                    foreach (string strKeyName in regSKeyOldVersionNames)
                    {
                        oRegSKeyNewVersion.SetValue(strKeyName, oRegSKeyOldVersion.GetValue(strKeyName));
                        logger.Info("Copied key: {0} with value: {1}", strKeyName, oRegSKeyOldVersion.GetValue(strKeyName));
                    }
                }
            }
            else
            {
                logger.Info("Source Key doesn't exist, can't create duplicate key");
            }
            trace_logger.Exiting();
        }
    }

}

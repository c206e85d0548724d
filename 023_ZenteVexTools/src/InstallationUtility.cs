/*
 * Static helpers for installation work: finding the folder that holds the all-users Start Menu,
 * picking localized names of the built-in Users and Administrators groups, making timestamped
 * backup copies, turning XML nodes into text, path and directory chores, packing a dotted version
 * into one integer, and writing shortcut files through the Windows Script Host COM object. The
 * methods share no state and can be called in any order.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using IWshRuntimeLibrary;
using System.Text;
using System.Threading;

namespace ZenteVex.Tools
{
    public class InstallationUtility
    {
        // Special Folder for SHGetSpecialFoldersPath()
        private const int CSIDL_COMMON_STARTMENU = 0x16;

        // DllImport statements
        [DllImport("shell32.dll")]
        static extern bool SHGetSpecialFolderPath(IntPtr hwndOwner,
            [Out]StringBuilder lpszPath, int nFolder, bool fCreate);

        /// <summary>
        /// The shell writes the common Start Menu path into a 260-character buffer. One trailing
        /// backslash is dropped and then the last segment is cut, so the method returns the folder
        /// that contains the Start Menu: X:\A\B\Start Menu\ becomes X:\A\B. If the buffer comes
        /// back without a backslash, LastIndexOf gives -1 and Substring throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string GetAllUserProfileStartMenuPath()
        {
            StringBuilder path = new StringBuilder(260);
            SHGetSpecialFolderPath(IntPtr.Zero, path,
                        CSIDL_COMMON_STARTMENU, false);
            string allUserDir = path.ToString();
            if (allUserDir.EndsWith("\\"))
                allUserDir = allUserDir.Substring(0, allUserDir.Length - 1);
            allUserDir = allUserDir.Substring(0, allUserDir.LastIndexOf("\\"));

            return allUserDir;
        }

        public static string GetBuiltinUsersString()
        {
            string buildInUser = "builtin\\users";
            // The name is chosen only from the current thread's culture, by its lowercased
            // two-letter language code. Any language other than fr, de or es keeps the English
            // name.
            string culture = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (System.String.Equals(culture.ToLower(), "fr", StringComparison.InvariantCulture))  // french
                buildInUser = "builtin\\utilisateurs";
            else if (System.String.Equals(culture.ToLower(), "de", StringComparison.InvariantCulture))  // german
                buildInUser = "vordefiniert\\benutzer";
            else if (System.String.Equals(culture.ToLower(), "es", StringComparison.InvariantCulture))  // spanish
                buildInUser = "builtin\\usuarios";
            
            return buildInUser;
        }

        public static string AddBuiltinAdminToWebConfig()
        {
            string buildInAdmin = "BUILTIN\\administrators";
            // Uses the same culture rule as GetBuiltinUsersString, but for the Administrators
            // group. The method changes no file and only returns the account string.
            string culture = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            if (System.String.Equals(culture.ToLower(), "fr", StringComparison.InvariantCulture))  // french
                buildInAdmin = "BUILTIN\\administrateurs";
            else if (System.String.Equals(culture.ToLower(), "de", StringComparison.InvariantCulture))  // german
                buildInAdmin = "VORDEFINIERT\\administratoren";
            else if (System.String.Equals(culture.ToLower(), "es", StringComparison.InvariantCulture))  // spanish
                buildInAdmin = "BUILTIN\\administradores";

            return buildInAdmin;
        }

        /// <summary>
        /// Copies the file next to itself with the current tick count and a ".zentevex" suffix,
        /// looping until the name is unused so an earlier backup is never overwritten. Returns the
        /// backup path.
        /// </summary>
        public static string BackupFile(String theFilename)
        {
            String newName = "";
            do {
                // Ticks count 100-nanosecond units, so the loop repeats only while a backup with
                // the current tick value already exists.
                long currTick = DateTime.Now.Ticks;
                newName = theFilename + "." + currTick + ".zentevex";
            } while (File.Exists(newName));
            File.Copy(theFilename, newName);
            return newName;
        }

        public static String GetString(XmlNode theNode)
        {
            StringWriter sw = new StringWriter();
            XmlTextWriter tw = new XmlTextWriter(sw);
            tw.Formatting = Formatting.Indented;
            theNode.WriteTo(tw);
            // XmlTextWriter buffers its output, so without Flush the StringWriter could return
            // partial text.
            tw.Flush();
            return sw.ToString();
        }

        public static String RemoveTrailingSlash(String theDirectory)
        {
            // Removes every trailing backslash, not just one: C:\dir\\ becomes C:\dir, and a lone
            // backslash becomes an empty string.
            while (theDirectory.EndsWith("\\"))
                theDirectory = theDirectory.Substring(0, theDirectory.Length - 1);
            return theDirectory;
        }

        public static void AssureDirectoryExists(string pstrDirectory)
        {
            if (!Directory.Exists(pstrDirectory))
            {
                Directory.CreateDirectory(pstrDirectory);
            }
        }


        /// <summary>
        /// Packs major.minor.patch as major*10000 + minor*100 + patch, so 5.3.12 gives 50312. Fewer
        /// than three parts throws IndexOutOfRangeException, extra parts are ignored, and a
        /// non-numeric part throws FormatException.
        /// </summary>
        public static int GetVersionInteger(string theVersion)
        {
            String[] theArray = theVersion.Split('.');
            int ret = 0;
            ret = Convert.ToInt32(theArray[0]) * 10000
                + Convert.ToInt32(theArray[1]) * 100
                + Convert.ToInt32(theArray[2]);
            return ret;
        }

        public static void DeleteFileIfExists(string theFile)
        {
            if (File.Exists(theFile))
                File.Delete(theFile);
        }

        public static void DeleteDirectoryIfExists(string theDirectory, bool recursive)
        {
            if (Directory.Exists(theDirectory))
                Directory.Delete(theDirectory, recursive);
        }

        public static void CreateShortcut(string strShortcutPath, string strTargetPath, string strWorkingDirectory, string strDescription, string strIconPath)
        {
            // The folder is everything before the last backslash, so the path must contain one.
            // That folder is created if it is missing.
            string theDir = strShortcutPath.Substring(0, strShortcutPath.LastIndexOf("\\"));
            DirectoryInfo theDirInfo = new DirectoryInfo(theDir);

            if (!theDirInfo.Exists)
                theDirInfo.Create();

            WshShell shell = new WshShellClass();
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(strShortcutPath);
            shortcut.TargetPath = strTargetPath;
            shortcut.WorkingDirectory = strWorkingDirectory;
            // Description and icon are set only for non-empty strings; otherwise the shell's
            // defaults stay.
            if (strDescription != null && strDescription.Length > 0)
                shortcut.Description = strDescription;
            if (strIconPath != null && strIconPath.Length > 0)
                shortcut.IconLocation = strIconPath;
            shortcut.Save();
        }
    }
}

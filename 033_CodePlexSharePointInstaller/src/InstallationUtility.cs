/*
 * Static installer helpers: one renders an XML node as indented text, and two remove a file or
 * directory only when it is present, so a missing path is not an error.
 */
using System.IO;
using System.Xml;
using ZenteVex.SVCore;
using System.Web.Security;
using Microsoft.Win32;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
namespace CodePlex.SharePointInstaller
{
    public class InstallationUtility
    {
        #region XmlDoc To XmlString...

        public static string GetString(XmlNode theNode)
        {
            StringWriter writer = new StringWriter();
            XmlTextWriter w = new XmlTextWriter(writer);
            w.Formatting = Formatting.Indented;
            theNode.WriteTo(w);
            // Flushing pushes the writer's buffered output into the StringWriter before its text
            // is read.
            w.Flush();
            return writer.ToString();
        }

        #endregion

        public static void DeleteFileIfExists(string theFile)
        {
            if (File.Exists(theFile))
            {
                File.Delete(theFile);
            }
        }

        public static void DeleteDirectoryIfExists(string theDirectory, bool recursive)
        {
            if (Directory.Exists(theDirectory))
            {
                // With recursive set to false, Delete throws if the directory still holds entries.
                Directory.Delete(theDirectory, recursive);
            }
        }
    }
}

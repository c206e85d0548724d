/*
 * Reads a component's log file from the logs folder under the installation directory and returns
 * it for display, either as highlighted HTML or as plain text. It can also pack the whole logs
 * folder into zip bytes for download. GetFormattedLogs and GetUnFormattedLogs run the same steps:
 * reject an empty component name, build and confine the path, and read the whole file or only its
 * tail. They then set up Error and Warn highlighting and the comma-separated filters, and hand
 * everything to FormattingLabel. IsInLogsFolder is the shared check that keeps the requested name
 * from resolving outside the logs folder.
 */
using ZenteVex.SVCore;
using ZenteVex.SharePoint.Impl;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace WFAdminWeb.Models {
    public class LogManager 
    {
        #region private variables

        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        #endregion

        #region Public Members

        /// <summary>
        /// Gets the formatted logs.
        /// </summary>
        /// <param name="strLogComponent">The STR log component.</param>
        /// <param name="strLogSize">Size of the STR log.</param>
        /// <param name="strFilterType">Type of the STR filter.</param>
        /// <param name="strContext">The STR context.</param>
        /// <returns></returns>
        public string GetFormattedLogs(string strLogComponent, string strLogSize, string strFilterType, string strContext)
        {
            trace_logger.Entering();
            string strContent = string.Empty;
            logger.Info("LogComponent: {0}, LogSize: {1}, FilterType: {2}, Context: {3}", strLogComponent, strLogSize, strFilterType, strContext);

            // An empty or null component name raises an exception to the caller. A name that
            // leaves the logs folder, or names a missing file, just yields an empty string.
            if (string.IsNullOrEmpty(strLogComponent))
            {
                logger.Debug("Log component is empty. Exiting...");
                throw new Exception(Resources.Resource.WFAdminWeb_Page_LogViewer_EmptyLogComponent);
            }

            string strInstallDir = SVCoreUtility.GetInstallationDirectory();
            // The component is appended after "logs\" and may therefore contain a subfolder or
            // ".." segments. IsInLogsFolder resolves these before anything is opened.
            string fileName = Path.Combine(strInstallDir, "logs\\" + strLogComponent); 

            if (!IsInLogsFolder(strInstallDir, fileName))
            {
                logger.Debug("File is not inside the logs folder. Exiting...");
                return string.Empty;
            }
            logger.Debug("Install Directory: {0}", strInstallDir);
            logger.Debug("File Name: {0}", fileName);

            if (!File.Exists(fileName))
            {
                logger.Debug("File name is empty. Exiting...");
                return string.Empty;
            }

            logger.Debug("Reading the log content.");

            // "0" means read the whole file. Any other value must parse as a byte count, or
            // Convert.ToInt64 throws FormatException.
            if (strLogSize == "0")
            {
                logger.Info("Reading log file till end.");
                strContent = SVUtility.ReadFile(fileName);
            }
            else
            {
                logger.Info("Reading file upto length: {0}", strLogSize);
                using (FileStream fs = File.OpenRead(fileName))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        Int64 length = Convert.ToInt64(strLogSize);

                        if (fs.Length > length)
                        {
                            // Seeks to the last length bytes before the first read. For a
                            // 10,000-byte file and size "4096", reading starts at byte 5904; a
                            // 3,000-byte file is read whole. The offset is counted in bytes, so
                            // the first line returned may be partial.
                            sr.BaseStream.Position = fs.Length - length;
                        }

                        strContent = sr.ReadToEnd();
                    }
                }
            }

            logger.Debug("Preparing the formatting logs.");
            List<FormattingLabel.FormattingDirective> lstFormattingDirective = new List<FormattingLabel.FormattingDirective>();
            // Lines containing "|Error" get class sv-logerror, and lines containing "|Warn" get
            // sv-logwarn. Error is listed first, so it wins when a line contains both.
            FormattingLabel.FormattingDirective formattingDirective = new FormattingLabel.FormattingDirective("|Error", "sv-logerror");
            lstFormattingDirective.Add(formattingDirective);
            formattingDirective = new FormattingLabel.FormattingDirective("|Warn", "sv-logwarn");
            lstFormattingDirective.Add(formattingDirective);
            List<string> lstFilterDirective = new List<string>();

            // strFilterType must not be null, and "None" turns filtering off. Any other value is
            // split on commas without trimming, so "Error, Warn" yields the filters "Error" and "
            // Warn".
            if (!strFilterType.Equals("None"))
            {
                var arrayFilters = strFilterType.Split(',');
                lstFilterDirective.AddRange(arrayFilters);
            }

            // strContext must parse as an int; it becomes the number of context lines kept around
            // each filter match.
            FormattingLabel content = new FormattingLabel(strContent, Convert.ToInt32(strContext), lstFormattingDirective, lstFilterDirective);
            trace_logger.Exiting();

            return content.GetFormattedContent();
        }

        /// <summary>
        /// Runs the same steps as GetFormattedLogs but returns the kept lines as newline-separated
        /// text. The highlight directives are built here too, but only the filters and context
        /// affect this result.
        /// </summary>
        public string GetUnFormattedLogs(string strLogComponent, string strLogSize, string strFilterType, string strContext)
        {
            trace_logger.Entering();
            string strContent = string.Empty;
            logger.Info("LogComponent: {0}, LogSize: {1}, FilterType: {2}, Context: {3}", strLogComponent, strLogSize, strFilterType, strContext);

            if (string.IsNullOrEmpty(strLogComponent))
            {
                logger.Debug("Log component is empty. Exiting...");
                throw new Exception(Resources.Resource.WFAdminWeb_Page_LogViewer_EmptyLogComponent);
            }

            string strInstallDir = SVCoreUtility.GetInstallationDirectory();
            string fileName = Path.Combine(strInstallDir, "logs\\" + strLogComponent);

            if (!IsInLogsFolder(strInstallDir, fileName))
            {
                logger.Debug("File is not inside the logs folder. Exiting...");
                return string.Empty;
            }
            logger.Debug("Install Directory: {0}", strInstallDir);
            logger.Debug("File Name: {0}", fileName);

            if (!File.Exists(fileName))
            {
                logger.Debug("File name is empty. Exiting...");
                return string.Empty;
            }

            logger.Debug("Reading the log content.");

            if (strLogSize == "0")
            {
                logger.Info("Reading log file till end.");
                strContent = SVUtility.ReadFile(fileName);
            }
            else
            {
                logger.Info("Reading file upto length: {0}", strLogSize);
                using (FileStream fs = File.OpenRead(fileName))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        Int64 length = Convert.ToInt64(strLogSize);

                        if (fs.Length > length)
                        {
                            sr.BaseStream.Position = fs.Length - length;
                        }

                        strContent = sr.ReadToEnd();
                    }
                }
            }

            logger.Debug("Preparing the formatting logs.");
            List<FormattingLabel.FormattingDirective> lstFormattingDirective = new List<FormattingLabel.FormattingDirective>();
            FormattingLabel.FormattingDirective formattingDirective = new FormattingLabel.FormattingDirective("|Error", "sv-logerror");
            lstFormattingDirective.Add(formattingDirective);
            formattingDirective = new FormattingLabel.FormattingDirective("|Warn", "sv-logwarn");
            lstFormattingDirective.Add(formattingDirective);
            List<string> lstFilterDirective = new List<string>();

            if (!strFilterType.Equals("None"))
            {
                var arrayFilters = strFilterType.Split(',');
                lstFilterDirective.AddRange(arrayFilters);
            }

            FormattingLabel content = new FormattingLabel(strContent, Convert.ToInt32(strContext), lstFormattingDirective, lstFilterDirective);
            trace_logger.Exiting();

            return content.GetUnFormattedContent();
        }
        
        /// <summary>
        /// Downloads all logs.
        /// </summary>
        /// <returns></returns>
        public byte[] DownloadAllLogs()
        {
            trace_logger.Entering();
            string zippedLogsPath = string.Empty;
            byte[] zippedLogsBytes = null;

            try
            {                
                logger.Debug("Zipping the log files.");
                // zip all logs under the logs folder
                zippedLogsPath = SVCoreUtility.GetZippedLogs(Path.Combine(SVCoreUtility.GetInstallationDirectory(), "logs"), true, true, true, true, true);

                // GetZippedLogs returns the path of the zip it made from the logs folder; an empty
                // path leaves the result null.
                if (!string.IsNullOrEmpty(zippedLogsPath))
                {
                    logger.Debug("Reading the zip content into the byte array.");
                    // The zip is read fully into memory and then deleted once read, so the caller
                    // receives only the byte array.
                    zippedLogsBytes = File.ReadAllBytes(zippedLogsPath);
                    File.Delete(zippedLogsPath);
                }
            }
            catch (FileNotFoundException fe)
            {
                // A FileNotFoundException is only logged, so the caller gets null instead of an
                // exception. Other exceptions are logged and rethrown.
                logger.Error("FileNotFoundException thrown: {0}", fe.ToString());
            }
            catch (IOException ioe)
            {
                logger.Error("IOException thrown: {0}", ioe.ToString());
                throw ioe;
            }
            catch (Exception e)
            {
                logger.Error("Exception thrown: {0}", e.ToString());
                throw e;
            }

            trace_logger.Exiting();
            return zippedLogsBytes;
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath and requires the file path to start with the
        /// logs folder plus a trailing separator, compared case-insensitively. For example,
        /// logs\..\config.xml resolves outside and is refused, and the trailing separator stops a
        /// sibling folder such as logsOld from passing. Any exception while resolving, such as one
        /// caused by illegal path characters, counts as outside.
        /// </summary>
        private static bool IsInLogsFolder(string strInstallDir, string strFileName)
        {
            try
            {
                string strLogsDir = Path.GetFullPath(Path.Combine(strInstallDir, "logs"))
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string strFullPath = Path.GetFullPath(strFileName);
                return strFullPath.StartsWith(strLogsDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
    }

}

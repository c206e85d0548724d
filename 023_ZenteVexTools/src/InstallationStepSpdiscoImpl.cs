/*
 * Adds WFServices.asmx discovery entries to a discovery page file and removes them again. Install
 * backs up the file through InstallationUtility and reads it whole. If no WFServices.asmx
 * reference exists yet, it splices a contractRef element and a soap element in front of the first
 * closing discovery tag, and outside a dry run it rewrites the file and sets the executed flag.
 * Uninstall acts only when that flag is set: it drops every line that mentions WFServices.asmx or
 * SVProcess.asmx, rewrites the file and deletes the backup. Filename must be set before Install,
 * and BackupFilename is filled by Install.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace ZenteVex.Tools
{
    public class InstallationStepSpdiscoImpl : IInstallationStep
    { // InstallationStepSpdiscoImpl
        private string filename;
        private string backupFilename;
        /// <summary>
        /// Set by Install after a real write, or through the Executed property; Uninstall does
        /// nothing while it is false.
        /// </summary>
        private bool executed = false;
        private bool dryRun = false;


        public InstallationStepSpdiscoImpl()
        {
            // Nothing to do here
        }

        public InstallationStepSpdiscoImpl(string theFilename) : this(theFilename, false)
        {
        }

        public InstallationStepSpdiscoImpl(string theFilename, bool isDryRun)
        {
            filename = theFilename;
            dryRun = isDryRun;
        }


        public String Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        public String BackupFilename
        {
            get { return backupFilename; }
            set { backupFilename = value; }
        }

        public bool Executed
        {
            get { return executed; }
            set { executed = value; }
        }

        public void Install(TextWriter theLog)
        {
            // The backup is taken before any check, so it is made even in a dry run or when the
            // file needs no change.
            backupFilename = InstallationUtility.BackupFile(filename);
            StreamReader sr = File.OpenText(filename);
            string fileContents = sr.ReadToEnd();
            sr.Close();
            bool updated = false;
            // If the string isn't present, then we need to add
            if (fileContents.IndexOf("WFServices.asmx") == -1)
            {
                string discoveryEnd = "</discovery>";
                // IndexOf returns the first occurrence, so the new entries go before the first
                // closing tag in the file.
                int lastIndex = fileContents.IndexOf(discoveryEnd);
                // Add only if we find that string!
                if (lastIndex != -1)
                {
                    fileContents = fileContents.Substring(0, lastIndex) +
                        "  <contractRef ref=<% SPEncode.WriteHtmlEncodeWithQuote(Response, spWeb.Url + \"/_vti_bin/WFServices.asmx?wsdl\", '\"'); %> docRef=<% SPEncode.WriteHtmlEncodeWithQuote(Response, spWeb.Url + \"/_vti_bin/WFServices.asmx\", '\"'); %> xmlns=\"http://schemas.xmlsoap.org/disco/scl/\" />\r\n" +
                        "  <soap address=<% SPEncode.WriteHtmlEncodeWithQuote(Response, spWeb.Url + \"/_vti_bin/WFServices.asmx\", '\"'); %> xmlns:q1=\"http://schemas.microsoft.com/sharepoint/soap/directory/\" binding=\"q1:WFServicesSoap\" xmlns=\"http://schemas.xmlsoap.org/disco/soap/\" />\r\n"
                        + fileContents.Substring(lastIndex);
                }
                updated = true;
                if (dryRun)
                {
                    theLog.WriteLine("Spdisco Dry Run: contents after WFServices =\r\n" + fileContents);
                }
            }
            // In a dry run the file is never written and executed stays false; the resulting
            // contents are only logged.
            if (!dryRun)
            {
                if (updated)
                {
                    // The old file is removed first so that File.CreateText starts from an empty
                    // file rather than overwriting part of one.
                    InstallationUtility.DeleteFileIfExists(filename);
                    StreamWriter sw = File.CreateText(filename);
                    sw.Write(fileContents);
                    sw.Flush();
                    sw.Close();
                    executed = true;
                    theLog.WriteLine("Modified the file '" + filename + "' with the required ZenteVex Web Services entries.");
                }
            }
            else
            {
                theLog.WriteLine("Spdisco Dry Run: contents =\r\n" + fileContents);
            }
        }

        public void Uninstall(TextWriter theLog)
        {
            try
            {
                if (executed)
                {
                    StreamReader sr = File.OpenText(filename);
                    string line;
                    string fileContents = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Filtering is by whole line, so each inserted entry is removed because it
                        // ends in its own line break, along with any other line that names either
                        // service.
                        if ((line.IndexOf("WFServices.asmx") == -1) && (line.IndexOf("SVProcess.asmx") == -1))
                        {
                            // Every kept line is rejoined with a CR LF pair, so the rewritten file
                            // always ends with a line break.
                            fileContents += line + "\r\n";
                        }
                    }

                    sr.Close();
                    InstallationUtility.DeleteFileIfExists(filename);
                    StreamWriter sw = File.CreateText(filename);
                    sw.Write(fileContents);
                    sw.Flush();
                    sw.Close();
                    InstallationUtility.DeleteFileIfExists(backupFilename);
                    theLog.WriteLine("Removed from the file '" + filename + "' the ZenteVex Web Services and SVProcess entries.");
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so a failure partway through can leave
                // the file deleted or only partly written.
                theLog.WriteLine(String.Format("Exception thrown: {0}", e.ToString()));
            }
        }

    } // InstallationStepSpdiscoImpl
} // ZenteVex.Tools

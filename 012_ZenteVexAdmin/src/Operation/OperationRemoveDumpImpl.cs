using System;
using System.Collections;
using System.IO;

using Microsoft.SharePoint.Administration;
using Microsoft.Win32;
using System.Diagnostics;

using ZenteVex.SVCore;

namespace ZenteVex.Admin.Operation
{
    /// <summary>
    /// Turns debugging and logging off, then packs the config and log files into a cabinet file
    /// under the installation logs folder.
    /// </summary>
    public class OperationRemoveDumpImpl : OperationLoggingCommon, IOperation
    {
        private bool verbose;
        private string strInstallationDirectory = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="v"></param>
        /// <param name="pstrInstallationDirectory"></param>
        public OperationRemoveDumpImpl(bool v, string pstrInstallationDirectory)
        {
            this.verbose = v;
            this.strInstallationDirectory = pstrInstallationDirectory;
        }

        /// <summary>
        /// This is the main executor method.
        /// </summary>
        public void Execute()
        {
            // Debugging is turned off with a null web application URL before the files are
            // collected.
            OperationRemoveDebugImpl op = new OperationRemoveDebugImpl( null );
            op.Execute();

            // Logging is turned off before the files are packed, so the log is read after writing
            // has stopped.
            DisableLogging( false, this.strInstallationDirectory );

            ArrayList list = GetTargetFiles();

            // Generate DDF file
            String ddFile = MakeDDFFile( list, "SVDump.*.CAB", SVCore.SVCoreUtility.GetInstallationDirectory() + "\\logs" );

            CompressFile( ddFile );
        }

        /// <summary>
        /// Generates a DDFile with the list of files to be compressed.
        /// Returns the filename of the DDF file.
        /// </summary>
        /// <param name="theFileNames"></param>
        /// <param name="theCABFile"></param>
        /// <param name="theDestinationPath"></param>
        /// <returns></returns>
        public string MakeDDFFile( ArrayList theFileNames, string theCABFile, string theDestinationPath )
        {
            String tempDir = Path.GetTempPath();

            // Delete the old options.ddf file for sure, if exists
            if ( File.Exists( tempDir  + "\\options.ddf" ) )
                File.Delete( tempDir + "\\options.ddf" );

            StreamWriter sw = File.CreateText( tempDir + "\\options.ddf" );
            sw.WriteLine( ".OPTION EXPLICIT ");
            sw.WriteLine(".Set CabinetNameTemplate="+ theCABFile );
            sw.WriteLine( ".Set DiskDirectoryTemplate="+theDestinationPath );
            sw.WriteLine( ".Set CompressionType=MSZIP" );
            sw.WriteLine( ".Set Compress=ON" );
            sw.WriteLine( ".Set Cabinet=ON");

            // Paths are quoted so names with spaces survive; files missing at this point are
            // skipped.
            foreach ( String file in theFileNames )
            {
                if ( File.Exists( file ) )
                    sw.WriteLine( '"'+file+'"' );
            }
            sw.Close();
            return tempDir + "\\options.ddf";
        }

        /// <summary>
        /// Use the operating systems applet to create a
        /// .cab file from the given DDF file.
        /// </summary>
        public void CompressFile( string theDDFFile )
        {
            Process makecab = new Process();
            // Resolved through the PATH. WaitForExit blocks until the cabinet is written; the exit
            // code is not checked.
            makecab.StartInfo = new ProcessStartInfo( "MAKECAB.EXE", "/F \"" + theDDFFile + "\"" );
            makecab.StartInfo.CreateNoWindow = false;
            makecab.StartInfo.UseShellExecute = false;
            makecab.Start();
            makecab.WaitForExit();
        }

        /// <summary>
        /// Retrieves the list of files to be compressed.
        /// </summary>
        /// <returns></returns>
        ArrayList GetTargetFiles()
        {
            // Need this to dump the configuration file
            string configPath = null;

            // Open the ZenteVex registry key
            RegistryKey zenteVexKey = Registry.LocalMachine.OpenSubKey( "Software\\ZenteVex" );
            string installDir = null;

            // Assemble the list containing the names of the files to be
            // compressed.
            ArrayList theFiles = new ArrayList();

            // With a registry entry, the files come from the ConfigFile and InstallDirectory
            // values of the CurrentVersion subkey. Without one, they come from the installation
            // directory and the default web application.
            if ( zenteVexKey != null )
            {
                if ( verbose )
                    Console.WriteLine( "removedump: Opened the ZenteVex registry key." );
                string currentVersionString = (string)zenteVexKey.GetValue( "CurrentVersion" );
                if ( currentVersionString != null )
                {
                    RegistryKey currentVersionKey = zenteVexKey.OpenSubKey( currentVersionString );
                    if ( currentVersionKey != null )
                    {
                        string configFile = (string)currentVersionKey.GetValue( "ConfigFile" );
                        if ( configFile != null && configFile.Length > 0 )
                        {
                            FileInfo configFileInfo = new FileInfo( configFile );
                            DirectoryInfo configDirectory = configFileInfo.Directory;
                            // web.config is looked for in the same folder as the configured file.
                            configPath = configDirectory.FullName;
                            if ( File.Exists( configFile ) )
                                theFiles.Add( configFile );
                            if ( File.Exists( configPath + "\\web.config" ) )
                                theFiles.Add( configPath + "\\web.config" );
                        }

                        if ( currentVersionKey.GetValue( "InstallDirectory" ) != null )
                        {
                            installDir = currentVersionKey.GetValue( "InstallDirectory" ).ToString();
                            if ( verbose )
                                Console.WriteLine("removedump: Adding logging directives to '" + installDir + "'.");
                            if ( File.Exists( installDir + "\\logs\\zentevex.log" ) )
                                theFiles.Add( installDir + "\\logs\\zentevex.log" );
                            if ( File.Exists( installDir + "\\plugin\\plugindesc.xml" ) )
                                theFiles.Add( installDir + "\\plugin\\plugindesc.xml" );
                        }

                        currentVersionKey.Close();
                    }
                }
            }
            else
            {
                // We don't have a registry key. No problem.
                // Simply take the configuration from the installed location and
                // the log file as we know it.
                // Need to figure out our installation directory.
                string filePath = SVCoreUtility.GetInstallationDirectory();
                if (verbose)
                    Console.WriteLine("removedump: Adding logging directives to '" + filePath + "'.");

                if ( File.Exists( filePath + "\\logs\\zentevex.log" ) )
                    theFiles.Add( filePath + "\\logs\\zentevex.log" );
                if ( File.Exists( filePath + "\\plugin\\plugindesc.xml" ) )
                    theFiles.Add( filePath + "\\plugin\\plugindesc.xml" );

                // Get the web.config file
                string webconfigDirectory = string.Empty;
                // Looking up the web application runs under the SharePoint impersonation, which
                // ends when the using block exits.
                using (ISVCoreImpersonator sharepointImp = SVCoreUtility.GetSharePointImpersonator())
                {
                    SPWebApplication webApp = SVCoreUtility.GetWebAppByGuid(SVCoreUtility.GetDefaultWebAppGuid());
                    webconfigDirectory = SVCoreUtility.GetWebAppDirectory(webApp.Id.ToString());
                }

                if (File.Exists(System.IO.Path.Combine(webconfigDirectory, "web.config")))
                    theFiles.Add(System.IO.Path.Combine(webconfigDirectory, "web.config"));
            }

            return theFiles;
        }

        /// <summary>
        /// Gets the install directory from the registry keys.
        /// Returns null if no installation found.
        /// </summary>
        /// <returns></returns>
        string GetInstallDir()
        {
            string theInstallDir = null;

            // Open the ZenteVex registry key
            RegistryKey zenteVexKey = Registry.LocalMachine.OpenSubKey( "Software\\ZenteVex" );

            if ( zenteVexKey != null )
            {
                if ( verbose )
                    Console.WriteLine( "removedump: Opened the ZenteVex registry key." );
                string currentVersionString = (string)zenteVexKey.GetValue( "CurrentVersion" );
                if ( currentVersionString != null )
                {
                    RegistryKey currentVersionKey = zenteVexKey.OpenSubKey( currentVersionString );
                    if ( currentVersionKey != null )
                    {                        
                        if ( currentVersionKey.GetValue( "InstallDirectory" ) != null )
                        {
                            theInstallDir = currentVersionKey.GetValue( "InstallDirectory" ).ToString();
                            if ( verbose )
                                Console.WriteLine("removedump: Adding logging directives to '" + theInstallDir + "'.");
                        }
                        currentVersionKey.Close();
                    }
                }
            }
            return theInstallDir;
        }
    }
}

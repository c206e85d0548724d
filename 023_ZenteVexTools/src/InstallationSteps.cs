/*
 * Defines installation steps that can be run forward and backward, each writing progress to a
 * TextWriter log. One step runs external commands; the other mirrors a directory tree and records
 * what it wrote so that it can be removed later. A dry-run flag set at construction turns Install
 * into a log-only call with no side effects. The copy step keeps state between calls, so its
 * Uninstall only undoes files and directories recorded by an earlier Install on the same instance,
 * or lists assigned through its properties. A separate helper class reads the installed version
 * from the local machine registry and derives a build number from it.
 */
using System;
using System.Collections;
using System.IO;
using System.EnterpriseServices;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Diagnostics;
using Microsoft.Win32;
using ZenteVex.SVCore;

namespace ZenteVex.Tools
{
    // a single step in the installation.  has the capability to both install and uninstall itself
	public class InstallationStepCommandLineImpl : IInstallationStep
	{
		private string installCommand;
        private string installArguments;
		private string uninstallCommand;
        private string uninstallArguments;
        private bool dryRun;
        private string domain = "";
        private string username = "";
        /// <summary>
        /// Held in the form Protect.DecryptString accepts, either the magic prefix followed by
        /// Base64 DPAPI data or a bare value, and turned into a SecureString only when the process
        /// is launched.
        /// </summary>
        private string password = "";
		
		/// <summary>
		/// Leaves the commands null, dryRun false and the credentials empty, so the step must be
		/// filled in through the properties before Install is called.
		/// </summary>
		public InstallationStepCommandLineImpl(){}
		
		/// <summary>
		/// Chains to the dry-run constructor with false, which in turn supplies empty domain, user
		/// and password, so the command runs under the current account.
		/// </summary>
		public InstallationStepCommandLineImpl(string theInstallCommand, string theInstallArguments, string theUninstallCommand, string theUninstallArguments)
            : this(theInstallCommand, theInstallArguments, theUninstallCommand, theUninstallArguments, false)
        {}

        public InstallationStepCommandLineImpl(string theInstallCommand, string theInstallArguments, string theUninstallCommand, string theUninstallArguments, bool isDryRun)
            : this(theInstallCommand, theInstallArguments, theUninstallCommand, theUninstallArguments, isDryRun, "", "", "")
        { }
        
        /// <summary>
        /// All three credential strings must be non-empty for Install to start the command as
        /// another user; otherwise they are ignored.
        /// </summary>
        public InstallationStepCommandLineImpl(string theInstallCommand, string theInstallArguments, string theUninstallCommand, string theUninstallArguments, bool isDryRun, string Domain, string UserName, string Password)
        {
            this.installCommand = theInstallCommand;
            this.installArguments = theInstallArguments;
            this.uninstallCommand = theUninstallCommand;
            this.uninstallArguments = theUninstallArguments;
            this.domain = Domain;
            this.username = UserName;
            this.password = Password;
            this.dryRun = isDryRun;
        }
		
		public string InstallCommand
		{
			get{return installCommand; }
			set{installCommand = value;}
		}
		
		public string InstallArguments
		{
			get{return installArguments;}
			set{installArguments = value;}
		}
		
		public string UninstallCommand
		{
			get{return uninstallCommand;}
			set{uninstallCommand = value;}
		}
		
		public string UninstallArguments
		{
			get{return uninstallArguments;}
			set{uninstallArguments = value;}
		}
        
        public void Install(TextWriter theLog)
        {
            if (!dryRun)
            {
                theLog.WriteLine("Executing command line: " + installCommand + " " + installArguments);
                Process runCommand = new Process();
                runCommand.StartInfo.UseShellExecute = false;
                runCommand.StartInfo.RedirectStandardOutput = true;
                runCommand.StartInfo.FileName = installCommand;
                runCommand.StartInfo.Arguments = installArguments;
                runCommand.StartInfo.CreateNoWindow = true;
                string userText = ".";
                // If a domain and username were specified, execute as that user
                if (!domain.Length.Equals(0) && !username.Length.Equals(0) && !password.Length.Equals(0))
                {
                    userText = " (as " + domain + "\\" + username + ").";
                    runCommand.StartInfo.Domain = domain;
                    runCommand.StartInfo.UserName = username;
                    // A value that cannot be decrypted comes back as an empty SecureString instead
                    // of throwing here.
                    runCommand.StartInfo.Password = Protect.DecryptString(password);
                }
                theLog.WriteLine("Executing command '" + installCommand + "' with arguments '" + installArguments + "'" + userText);
                runCommand.Start();
                // Standard output is read to the end before WaitForExit, because waiting first
                // could block once the child fills the redirected pipe buffer; standard error is
                // not redirected.
                string strOutput = runCommand.StandardOutput.ReadToEnd();
                runCommand.WaitForExit();

                theLog.WriteLine("Command output: " + strOutput);
            }
            else
            {
                theLog.WriteLine("Dry Run Command Line: '" + installCommand + " " + installArguments + "'");
            }
        }
        
        /// <summary>
        /// A null uninstall command makes this a no-op. Any exception from starting or reading the
        /// process is logged and swallowed, whereas Install lets it propagate. The stored
        /// credentials are not used here.
        /// </summary>
        public void Uninstall(TextWriter theLog)
        {
            try
            {
                if (uninstallCommand != null)
                {
                    theLog.WriteLine("Executing command line: " + uninstallCommand + " " + uninstallArguments);
                    Process runCommand = new Process();
                    runCommand.StartInfo.UseShellExecute = false;
                    runCommand.StartInfo.RedirectStandardOutput = true;
                    runCommand.StartInfo.FileName = uninstallCommand;
                    runCommand.StartInfo.Arguments = uninstallArguments;
                    runCommand.StartInfo.CreateNoWindow = true;
                    runCommand.Start();
                    String strOutput = runCommand.StandardOutput.ReadToEnd();
                    runCommand.WaitForExit();
                    theLog.WriteLine(strOutput);
                }
            }
            catch (Exception e)
            {
                theLog.WriteLine("Exception thrown: " + e.ToString());
            }
        }
	}

    /// <summary>
    /// Helpers for steps that need the installed product version, read from the CurrentVersion
    /// value under Software\ZenteVex in HKEY_LOCAL_MACHINE.
    /// </summary>
    public class IInstallationStepCommon
    {   
        
        protected string GetInstalledVersion()
        {
            // Stays null when the registry key does not exist.
            string installedVer = null;
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"Software\ZenteVex");
            if (rk != null)
            {
                installedVer = rk.GetValue("CurrentVersion").ToString();
                rk.Close();
            }
            return installedVer;
        }

        protected string GetInstalledBuild()
        {
            string installedVer = GetInstalledVersion();
            if (installedVer != null)
            {
                int lastPos = installedVer.LastIndexOf(".");
                installedVer = installedVer.Substring(lastPos + 1);
            }
            return installedVer;
        }
      
    }

    // A step that copies the contents of a directory from one place to another, recursively.
    public class InstallationStepCopyDirectoryImpl : IInstallationStep
	{
		private string sourceDirectory;
		private string targetDirectory;
        /// <summary>
        /// Bare file names compared case-insensitively with each file at every depth of the tree; a
        /// null list excludes nothing and null entries are skipped.
        /// </summary>
        private ArrayList exclusions;
		
        /// <summary>
        /// Full target paths in the order written, a directory's files before those of its
        /// subdirectories; Uninstall walks the list backwards.
        /// </summary>
        private ArrayList copiedFiles = new ArrayList();
        /// <summary>
        /// Holds only directories that did not exist beforehand, each added before its own
        /// subdirectories, so reverse order yields children before parents.
        /// </summary>
        private ArrayList createdDirectories = new ArrayList();
        
        private bool dryRun;
		
        public InstallationStepCopyDirectoryImpl() { }

		public InstallationStepCopyDirectoryImpl(string theSourceDirectory, string theTargetDirectory)
            : this(theSourceDirectory, theTargetDirectory, false)
        {}

        public InstallationStepCopyDirectoryImpl(string theSourceDirectory, string theTargetDirectory, bool isDryRun)
            : this(theSourceDirectory, theTargetDirectory, new ArrayList(), isDryRun)
        {}
        
        public InstallationStepCopyDirectoryImpl(string theSourceDirectory, string theTargetDirectory, ArrayList theExclusions, bool isDryRun)
        {
            this.sourceDirectory = theSourceDirectory;
            this.targetDirectory = theTargetDirectory;
            this.exclusions = theExclusions;
            this.dryRun = isDryRun;
        }
        
		
		public string SourceDirectory
		{
			get{return sourceDirectory;}
			set{sourceDirectory = value;}
		}
		
		public string TargetDirectory
		{
			get{return targetDirectory;}
			set{targetDirectory = value;}
		}
        
        public ArrayList CopiedFiles
        {
            get { return copiedFiles; }
            set { copiedFiles = value; }
        }

        public ArrayList CreatedDirectories
        {
            get { return createdDirectories; }
            set { createdDirectories = value; }
        }

        public ArrayList Exclusions
        {
            get { return exclusions; }
            set { exclusions = value; }
        }

        /// <summary>
        /// Creates the target directory if needed, copies the eligible files at this level, then
        /// recurses into each source subdirectory with the matching target path.
        /// </summary>
        private void ProcessDirectory(TextWriter theLog, DirectoryInfo theSourceDirectoryInfo, DirectoryInfo theTargetDirectoryInfo)
        {
            if (!theTargetDirectoryInfo.Exists)
            {
                createdDirectories.Add(theTargetDirectoryInfo.FullName);
                theTargetDirectoryInfo.Create();
                theLog.WriteLine("Created directory '" + theTargetDirectoryInfo.FullName + "'.");
            }
            FileInfo[] files = theSourceDirectoryInfo.GetFiles();
            foreach (FileInfo file in files)
            {
                // Means "not excluded": it turns false only when the file name matches an
                // exclusion.
                bool found = true;
                if (exclusions != null)
                {
                    foreach (string exclusion in exclusions)
                    {
                        if ((exclusion != null) && (file.Name != null) && file.Name.ToLower().Equals(exclusion.ToLower()))
                        {
                            found = false;
                            break;
                        }
                    }
                }
                FileInfo sourceFile = file;
                FileInfo destinationFile = new FileInfo(theTargetDirectoryInfo.FullName + "\\" + file.Name);
                if (found)
                {
                    // Copies when the timestamp or the size differs. For a missing destination,
                    // LastWriteTime returns a fixed value rather than throwing, so the first test
                    // is true and Length, which throws for a missing file, is never read.
                    if ((sourceFile.LastWriteTime != destinationFile.LastWriteTime) || (sourceFile.Length != destinationFile.Length))
                    {
                        // Overwrites an existing target that differs; the old file is not kept, so
                        // Uninstall deletes the path rather than restoring anything.
                        file.CopyTo(theTargetDirectoryInfo.FullName + "\\" + file.Name, true);
                        copiedFiles.Add(theTargetDirectoryInfo.FullName + "\\" + file.Name);
                        theLog.WriteLine("Copied file from  '" + file.FullName);
                        theLog.WriteLine("Copied file '" + theTargetDirectoryInfo.FullName + "\\" + file.Name + "'.");
                        theLog.WriteLine("Source Time: " + sourceFile.LastWriteTime.ToString());
                        // The destination time was cached by the comparison above, so this logs
                        // the value from before the copy.
                        theLog.WriteLine("Destination Time: " + destinationFile.LastWriteTime.ToString());

                    }
                }
            }

            DirectoryInfo[] directories = theSourceDirectoryInfo.GetDirectories();
            foreach (DirectoryInfo directory in directories)
            {
                // Both paths are rebuilt by joining with a backslash; a missing target
                // subdirectory is created at the start of the nested call.
                ProcessDirectory(theLog, new DirectoryInfo(theSourceDirectoryInfo.FullName + "\\" + directory.Name), new DirectoryInfo(theTargetDirectoryInfo.FullName + "\\" + directory.Name));
            }
        }

        
        /// <summary>
        /// A dry run leaves CopiedFiles and CreatedDirectories empty, so a later Uninstall removes
        /// nothing. Files whose time and size already match the target are skipped and not
        /// recorded, so Uninstall leaves them in place.
        /// </summary>
        public void Install(TextWriter theLog)
        {
            if (dryRun)
            {
                theLog.WriteLine("Dry Run CopyDirectory: source = '" + sourceDirectory + "', destination = '" + targetDirectory + "'");
            }
            else
            {
                DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(sourceDirectory);
                DirectoryInfo targetDirectoryInfo = new DirectoryInfo(targetDirectory);
                ProcessDirectory(theLog, sourceDirectoryInfo, targetDirectoryInfo);
            }
        }
        
        // file by file, delete the contents and then any directories that we created, as long as they're empty.
        public void Uninstall(TextWriter theLog)
        {
            // Each deletion has its own try, so a failure on one file is logged and the rest are
            // still attempted; files are removed before any directory is attempted.
            for (int i = copiedFiles.Count - 1; i >= 0; i--)
            {
                try
                {
                    InstallationUtility.DeleteFileIfExists((String)copiedFiles[i]);
                }
                catch (Exception exc)
                {
                    theLog.WriteLine("When deleting file '" + (String)copiedFiles[i] + "' an exeception was thrown.\r\n" + exc.ToString());
                }
            }
            // Reverse creation order reaches the deepest created directories before their parents.
            for (int i = createdDirectories.Count - 1; i >= 0; i--)
            {
                try
                {
                    InstallationUtility.DeleteDirectoryIfExists((String)createdDirectories[i], false);
                }
                catch (Exception exc)
                {
                    theLog.WriteLine("When deleting directory '" + (String)createdDirectories[i] + "' an exeception was thrown.\r\n" + exc.ToString());
                }
            }
        }
	}
}

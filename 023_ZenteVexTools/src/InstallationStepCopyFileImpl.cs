using System;
using System.IO;

namespace ZenteVex.Tools
{
	/// <summary>
	/// Installation step that copies a file.
	/// You can also specify if the file should be deleted on the next reboot.
	/// </summary>
	public class InstallationStepCopyFileImpl : IInstallationStep
	{
		/// <summary>
		/// Parameterless form for setting everything through properties before Install.
		/// </summary>
		public InstallationStepCopyFileImpl()
		{
		}

		/// <summary>
		/// Plain copy: no delete-on-reboot flag, not skipped and not a dry run.
		/// </summary>
		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename)
			: this(theSourceFilename, theDestinationFilename, false, false, false)
		{
		}

		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot)
			: this(theSourceFilename, theDestinationFilename, theDeleteOnReboot, false, false)
		{
		}

		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip)
			: this(theSourceFilename, theDestinationFilename, theDeleteOnReboot, theSkip, false)
		{
		}

		/// <summary>
		/// This constructor creates an installation step to copy a file from one place to another.
		/// If the date and size of the two files match, then no file is copied.  If the two files
		/// do not match (and the copy step is not skipped) then the file is copied.
		/// </summary>
		/// <param name="theSourceFilename">filename of the file to copy</param>
		/// <param name="theDestinationFilename">filename of the destination</param>
		/// <param name="theDeleteOnReboot">Value of the DeleteOnReboot flag.</param>
		/// <param name="theSkip">Determines if the step is skipped.</param>
		/// <param name="isDryRun">Determines if the step actually does something or just returns success.</param>
		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip, bool isDryRun)
		{
			// skipIfExists stays false here and writeNewFile keeps its default of true, so the
			// destination is only compared and overwritten, never preserved.
			this.sourceFilename = theSourceFilename;
			this.destinationFilename = theDestinationFilename;
			this.deleteOnReboot = theDeleteOnReboot;
			this.skip = theSkip;
			this.dryRun = isDryRun;
		}
		/// <summary>
		/// This constructor creates an installation step to copy a file from one place to another.
		/// If the date and size of the two files match, then no file is copied.  If the two files
		/// do not match (and the copy step is not skipped) then the file is copied.
		/// </summary>
		/// <param name="theSourceFilename">filename of the file to copy</param>
		/// <param name="theDestinationFilename">filename of the destination</param>
		/// <param name="theDeleteOnReboot">Value of the DeleteOnReboot flag.</param>
		/// <param name="theSkip">Determines if the step is skipped.</param>
		/// <param name="isDryRun">Determines if the step actually does something or just returns success.</param>
		public InstallationStepCopyFileImpl(bool pblnCreateDirectory,string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip, bool isDryRun):this(theSourceFilename,theDestinationFilename,theDeleteOnReboot,theSkip,isDryRun)
		{
			// The chained constructor has already stored the other values, so only the directory
			// flag is added.
			this.blnCreateDirectory = pblnCreateDirectory;
		}

		/// <summary>
		/// This constructor creates an installation step to copy a file from one place to another.
		/// If the date and size of the two files match, then no file is copied.  If the two files
		/// do not match (and the copy step is not skipped) then the file is copied.
		/// </summary>
		/// <param name="theSourceFilename">filename of the file to copy</param>
		/// <param name="theDestinationFilename">filename of the destination</param>
		/// <param name="theDeleteOnReboot">Value of the DeleteOnReboot flag.</param>
		/// <param name="theSkip">Determines if the step is skipped.</param>
		/// <param name="isDryRun">Determines if the step actually does something or just returns success.</param>
		/// <param name="theSkipIfExists">Determines if this step should just be skipped if the file already exists or not.</param>
		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip, bool isDryRun, bool theSkipIfExists)
		{
			// writeNewFile keeps its default of true, so an existing destination kept by
			// skipIfExists still gets a ".new" copy beside it.
			this.sourceFilename = theSourceFilename;
			this.destinationFilename = theDestinationFilename;
			this.deleteOnReboot = theDeleteOnReboot;
			this.skip = theSkip;
			this.dryRun = isDryRun;
			this.skipIfExists = theSkipIfExists;
		}

		/// <summary>
		/// This constructor creates an installation step to copy a file from one place to another.
		/// If the date and size of the two files match, then no file is copied.  If the two files
		/// do not match (and the copy step is not skipped) then the file is copied.
		/// </summary>
		/// <param name="theSourceFilename">filename of the file to copy</param>
		/// <param name="theDestinationFilename">filename of the destination</param>
		/// <param name="theDeleteOnReboot">Value of the DeleteOnReboot flag.</param>
		/// <param name="theSkip">Determines if the step is skipped.</param>
		/// <param name="isDryRun">Determines if the step actually does something or just returns success.</param>
		/// <param name="theSkipIfExists">Determines if this step should just be skipped if the file already exists or not.</param>
		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip, bool isDryRun, bool theSkipIfExists, bool theWriteNewFile)
		{
			this.sourceFilename = theSourceFilename;
			this.destinationFilename = theDestinationFilename;
			this.deleteOnReboot = theDeleteOnReboot;
			this.skip = theSkip;
			this.dryRun = isDryRun;
			this.skipIfExists = theSkipIfExists;
			this.writeNewFile = theWriteNewFile;
		}

		/// <summary>
		/// RootDirectory is set from strRootDir here, and the command-prompt shortcut for a
		/// .lnk destination builds its working directory and icon path from it.
		/// </summary>
		public InstallationStepCopyFileImpl(string theSourceFilename, string theDestinationFilename, bool theDeleteOnReboot,
			bool theSkip, bool isDryRun, bool theSkipIfExists, bool theWriteNewFile, bool createShortcut,string strRootDir)
		{
			this.sourceFilename = theSourceFilename;
			this.destinationFilename = theDestinationFilename;
			this.deleteOnReboot = theDeleteOnReboot;
			this.skip = theSkip;
			this.dryRun = isDryRun;
			this.skipIfExists = theSkipIfExists;
			this.writeNewFile = theWriteNewFile;
			this.bCreateShortcut = createShortcut;
			this.rootDirectory = strRootDir;
		}

		public bool Skip
		{
			get { return this.skip; }
			set { this.skip = value; }
		}


		public bool DeleteOnReboot
		{
			get { return this.deleteOnReboot; }
			set { this.deleteOnReboot = value; }
		}

		/// <summary>
		/// Set by Install only when a copy was really made; Uninstall deletes the destination only
		/// in that case.
		/// </summary>
		public bool Executed
		{
			get { return this.executed; }
			set { this.executed = value; }
		}

		
		public bool CreateShortcut
		{
			get { return this.bCreateShortcut; }
			set { this.bCreateShortcut = value; }
		}

		public string SourceFilename
		{
			get { return this.sourceFilename; }
			set { this.sourceFilename = value; }
		}

		public string DestinationFilename
		{
			get { return this.destinationFilename; }
			set { this.destinationFilename = value; }
		}

		public string RootDirectory
		{
			get { return this.rootDirectory; }
			set { this.rootDirectory = value; }
		}


		/// <summary>
		/// Performs the installation step.
		/// </summary>
		public void Install(TextWriter theLog)
		{
			string strTargetPath;
			string strWorkingDir;
			string strDescription;
			string strIcon;


			// A dry run only logs: no file is touched and executed stays false, so Uninstall then
			// does nothing.
			if (!this.dryRun)
			{
				if (this.skip)
				{
					theLog.WriteLine("Skipped copy to file '" + this.destinationFilename + "'.");
					return;
				}
				FileInfo sourceInfo = new FileInfo(this.sourceFilename);
				// FileInfo reads the file state once, on first property access, and is
				// refreshed before the shortcut check below.
				FileInfo destinationInfo = new FileInfo(this.destinationFilename);

				theLog.WriteLine("Considering copy to file '" + this.destinationFilename + "'.");

				if (this.blnCreateDirectory == true)
				{
					theLog.WriteLine("Going to create destination directory if doesn't exist");
					string strDirectoryName = destinationInfo.DirectoryName;
					theLog.WriteLine(string.Format("Destination directory is {0}", strDirectoryName));


					// A failure to create the directory is only logged; the copy below is still
					// attempted.
					if (Directory.Exists(strDirectoryName) == false)
					{
						theLog.WriteLine("Destination directory doesn't exist.Going to create same");

						try
						{
							Directory.CreateDirectory(strDirectoryName);
						}
						catch (Exception exceptionObj)
						{
							theLog.WriteLine("Error occured in creating directory:" + exceptionObj.Message);
						}
					}
				}


				// An existing destination is left as it is, and executed stays false, so Uninstall
				// never deletes a file kept here.
				if (this.skipIfExists == true && destinationInfo.Exists == true)
				{
					if (this.writeNewFile)
					{
						// Any earlier ".new" file is overwritten, e.g. "web.config" gets
						// "web.config.new".
						File.Copy(this.sourceFilename, this.destinationFilename + ".new", true);
						theLog.WriteLine("Skipping File: '" + this.destinationFilename + "' because it might have user changes.  New file written to '" + this.destinationFilename + ".new'.  Changes might need to be manually merged.");
					}
					else
					{
						theLog.WriteLine("Skipping File: '" + this.destinationFilename + "' because it already exists.");
					}
				}
				else
				{
					// A missing source returns early, so no copy and no shortcut are made.
					if (!sourceInfo.Exists)
					{
						theLog.WriteLine("WARN: The file '" + this.sourceFilename + "' could not be found.");
						return;
					}
					// Operand order matters: for a missing destination LastWriteTime reads as a
					// fixed early default, so the test is true and Length, which throws for a
					// missing file, is never read.
					if (sourceInfo.LastWriteTime != destinationInfo.LastWriteTime || sourceInfo.Length != destinationInfo.Length)
					{
						File.Copy(this.sourceFilename, this.destinationFilename, true);
						this.executed = true;
						theLog.WriteLine("Copied file '" + this.sourceFilename + "' to '" + this.destinationFilename + "'.");

						// These are creation times read before the copy, not the write times
						// compared above.
						theLog.WriteLine("Source Time: " + sourceInfo.CreationTime.ToString());
						theLog.WriteLine("Destination Time: " + destinationInfo.CreationTime.ToString());
					}
					else
					{
						theLog.WriteLine("Skipped file '" + this.destinationFilename + "' with time stamp '" + destinationInfo.LastWriteTime + "'.");
					}
				}

				// Attempt to create a shortcut to this file.
				destinationInfo.Refresh();
				if (this.CreateShortcut == true && destinationInfo.Exists == true)
				{
					theLog.WriteLine("Attempting to create a shortcut for " + this.DestinationFilename + ", if it exists.");

					string programsDir = InstallationUtility.GetAllUserProfileStartMenuPath();
					theLog.WriteLine(string.Format("Got the all users profile path :{0}", programsDir));


					// A null result from the utility falls back to this fixed path.
					if (programsDir == null)
						programsDir = "C:\\Documents and Settings\\All Users";
					else
					{
						// When the "Microsoft\Windows\Start Menu\Programs" layout exists under the
						// profile path, the base moves down to its "Microsoft\Windows" folder.
						if (Directory.Exists(Path.Combine(programsDir, @"Microsoft\Windows\Start Menu\Programs")) == true)
							programsDir = Path.Combine(programsDir, "Microsoft\\Windows");
					}

					string strShortcutPath = System.IO.Path.Combine(programsDir, "ZenteVex");

					// Drops the extension and adds ".lnk", e.g. "Setup.exe" gives "Setup.lnk"; a
					// name with no dot makes LastIndexOf return -1 and Substring throw.
					strShortcutPath = System.IO.Path.Combine(strShortcutPath, destinationInfo.Name.Substring(0, destinationInfo.Name.LastIndexOf(".")) + ".lnk");

					theLog.WriteLine("strShortcutPath: " + strShortcutPath);
					theLog.WriteLine("DestinationFile extension: " + destinationInfo.Extension);

					// A destination that is itself a .lnk gets a shortcut to cmd.exe started in
					// RootDirectory with the product icon; %SystemRoot% is left for the shell to
					// expand.
					if (destinationInfo.Extension == ".lnk")
					{
						strTargetPath = "%SystemRoot%\\system32\\cmd.exe";
						strWorkingDir = this.RootDirectory;
						strDescription = "ZenteVex Command Prompt";
						strIcon = this.RootDirectory + "\\bin\\ZenteVex.ico,0";
					}
					else
					{
						strTargetPath = destinationInfo.FullName;
						strWorkingDir = destinationInfo.DirectoryName;
						strDescription = destinationInfo.Name;
						strIcon = null;
					}

					theLog.WriteLine("strTargetPath: " + strTargetPath);
					theLog.WriteLine("strWorkingDir: " + strWorkingDir);
					theLog.WriteLine("strDescription: " + strDescription);
					theLog.WriteLine("strIcon: " + strIcon);

					InstallationUtility.CreateShortcut(strShortcutPath, strTargetPath, strWorkingDir, strDescription, strIcon);
				}
			}
			else
				theLog.WriteLine("Dry Run Copy File: '" + this.sourceFilename + "' to '" + this.destinationFilename + "'");

		}

		/// <summary>
		/// Undo the actions performed by the installation step.
		/// </summary>
		public void Uninstall(TextWriter theLog)
		{
			// Only a file this step copied is removed; skipped, kept, unchanged or dry-run
			// destinations are left alone.
			if (executed && !skip)
			{
				if (File.Exists(this.destinationFilename))
				{
					File.Delete(this.destinationFilename);
					theLog.WriteLine("Deleted file '" + this.destinationFilename + "'.");
				}
				else
				{
					theLog.WriteLine("Skipped file '" + this.destinationFilename + "' because it does not exist.");
				}
			}
		}

		#region Private attributes
		private string sourceFilename;
		private string destinationFilename;
		private string rootDirectory;
		private bool executed;
		private bool deleteOnReboot = false;
		private bool skip = false;
		private bool dryRun = false;

		private bool skipIfExists = false;
		/// <summary>
		/// Defaults to true, so constructors that do not set it write a ".new" file when
		/// skipIfExists keeps an existing one.
		/// </summary>
		private bool writeNewFile = true;
		private bool bCreateShortcut = false;
		private bool blnCreateDirectory = false;
		#endregion
	}

}

/*
 * Creates a directory as one install step and removes it on uninstall only if this step created
 * it. If the directory already exists, Install does nothing and Executed stays false, so Uninstall
 * leaves that directory in place. Skip also prevents removal, and a dry run only logs.
 */
using System;
using System.IO;

namespace ZenteVex.Tools {
  public class InstallationStepMkdirImpl: IInstallationStep {
    private String directoryName;
    private bool executed;
    private bool skip;
    private bool dryRun;

    public InstallationStepMkdirImpl() { }

    public InstallationStepMkdirImpl(String theDirectoryName) : this(theDirectoryName, false, false) { }
    public InstallationStepMkdirImpl(String theDirectoryName, bool theSkip) : this(theDirectoryName, theSkip, false) { }
    public InstallationStepMkdirImpl(String theDirectoryName, bool theSkip, bool isDryRun) {
      this.directoryName = theDirectoryName;
      this.skip = theSkip;
      this.dryRun = isDryRun;
    }

    public String DirectoryName {
      get {
        return directoryName;
      }
      set {
        this.directoryName = value;
      }
    }
    public bool Executed {
      get {
        return executed;
      }
      set {
        executed = value;
      }
    }
    public bool Skip {
      get {
        return skip;
      }
      set {
        skip = value;
      }
    }

    #region IInstallationStep Members

    public void Install(System.IO.TextWriter theLog) {
      if (! Directory.Exists(this.directoryName)) {
        if (! dryRun) {
          // A plain file at the same path would block creation, so this case throws instead of
          // being logged.
          FileInfo file = new FileInfo(this.directoryName);
          if (file.Exists) {
            throw new Exception("Directory '" + this.directoryName + "' could not be created because a file of the same name already exists.");
          }

          // Uninstall uses this flag to tell a directory this step made from one that already
          // existed.
          executed = true;
          Directory.CreateDirectory(this.directoryName);
          theLog.WriteLine("Created directory '" + this.directoryName + "'.");
        } else {
          // A dry run sets no state, so a later Uninstall removes nothing.
          theLog.WriteLine("Mkdir Dry Run: Created directory '" + this.directoryName + "'.");
        }
      }
    }

    public void Uninstall(System.IO.TextWriter theLog) {
      // Both conditions must hold: skip keeps a directory this step made, and executed protects
      // one it did not make.
      if (executed && !skip) {
        InstallationUtility.DeleteDirectoryIfExists(this.directoryName, true);
        theLog.WriteLine("Deleted directory '" + this.directoryName + "'.");
      }
    }

    #endregion
  }
}

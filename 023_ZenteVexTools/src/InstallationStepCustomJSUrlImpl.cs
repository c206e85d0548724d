/*
 * Adds a CustomJSUrl attribute to the first '<Project' tag outside an XML comment in a text file,
 * moves the old contents to a timestamped backup name, and can later strip that attribute again.
 * Install sets BackupFilename and Executed only on a real, non-dry run. Uninstall acts only when
 * Executed is true, so it depends on a prior Install on the same instance or on those properties
 * being set by hand.
 */
using System;

namespace ZenteVex.Tools {
  public class InstallationStepCustomJSUrlImpl: IInstallationStep {
    private String filename;
    private String backupFilename;
    /// <summary>
    /// Set by a real Install or through the property; Uninstall does nothing while it is false.
    /// </summary>
    private bool executed = false;
    /// <summary>
    /// When true, Install only writes log lines and changes neither files nor state.
    /// </summary>
    private bool dryRun = false;

    /// <summary>
    /// Leaves filename null, so Filename must be set before Install or Uninstall is called.
    /// </summary>
    public InstallationStepCustomJSUrlImpl() { 
    }

    public InstallationStepCustomJSUrlImpl(String theFilename) : this(theFilename, false) { 
    }

    public InstallationStepCustomJSUrlImpl(String theFilename, bool isDryRun) {
      this.filename = theFilename;
      this.dryRun = isDryRun;
    }

    public String Filename {
      get {
        return filename;
      }
      set {
        this.filename = value;
      }
    }

    public String BackupFilename {
      get {
        return backupFilename;
      }
      set {
        this.backupFilename = value;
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

    public void Install(System.IO.TextWriter theLog) {
      System.IO.StreamReader sr = System.IO.File.OpenText(filename);

      String file = sr.ReadToEnd();

      sr.Close();

      // If the attribute name appears anywhere, even inside a comment, the step is a logged no-op.
      if (file.IndexOf("CustomJSUrl") == -1) {
        String origFile = file;
        // cnt is the offset in origFile where the shrinking copy 'file' starts, so cnt + pIdx is
        // an absolute position.
        int cnt = 0, pIdx = 0, cbIdx = 0, ocIdx = 0;

        // A match counts as commented when the last '<!--' before it comes after the last '-->'.
        // Such a match is skipped by cutting 'file' one character past it and searching again.
        do {
          pIdx = file.IndexOf("<Project");
          if (pIdx == -1) {
            break;
          }
          String s = origFile.Substring(0, cnt + pIdx);
          cbIdx = s.LastIndexOf("<!--");
          ocIdx = s.LastIndexOf("-->");
          file = file.Substring(pIdx+1);
          cnt += pIdx + 1;
        } while (pIdx != -1 && ocIdx < cbIdx);  // project tag is in a comment

        if (pIdx != -1) {
          // cnt was advanced one past the accepted match, so cnt-1 is its absolute index. For
          // 'a<Project>', pIdx is 1 and cnt becomes 2. The '>' is found 8 further on, and the
          // attribute is spliced in at 9, giving 'a<Project CustomJSUrl=...>'.
          pIdx = cnt-1;
          file = origFile;
          int tmp = pIdx;
          pIdx = file.Substring(pIdx).IndexOf(">");

          if (pIdx != -1) {
            pIdx += tmp;
            // The text goes just before the first '>' after the tag, so it follows any attributes
            // the tag already has.
            file = file.Substring(0, pIdx) + " CustomJSUrl=\"/_layouts/[%=System.Threading.Thread.CurrentThread.CurrentUICulture.LCID%]/sv.js\"" +
              file.Substring(pIdx);

            String fileBackup = "";
            long ticks = 0;
            // Ticks are re-read until the backup name, such as "name.<ticks>.zentevex", is unused.
            do {
              ticks = DateTime.Now.Ticks;

              // Check for and avoid duplicates.
              fileBackup = filename + "." + ticks + ".zentevex";
            } while (System.IO.File.Exists(fileBackup));

            if (!dryRun) {
              // The original is moved aside rather than copied, and a new file with the same name
              // then receives the edited text.
              System.IO.File.Move(filename, fileBackup);
              System.IO.StreamWriter sw = System.IO.File.CreateText(filename);
              sw.Write(file);
              sw.Close();
              this.backupFilename = fileBackup;
              this.executed = true;

              theLog.WriteLine("Added CustomJSUrl tag to '" + filename + "'.");
            } else {
              theLog.WriteLine("CustomJSUrl Dry Run: moving file '" + filename + "' to '" + fileBackup + "'");
              theLog.WriteLine("CustomJSUrl Dry Run: new contents =\r\n" + file);
            }
          } else {
            theLog.WriteLine("Error: Could not find closing bracket for the 'Project' tag in '" + filename + "'.");
          }
        } else {
          theLog.WriteLine("Error: Could not find 'Project' tag in '" + filename + "'.");
        }
      } else {
        theLog.WriteLine("Skipping CustomJSUrl tag in '" + filename + "' because is already exists.");
      }
    }

    /// <summary>
    /// Removes the attribute, rewrites the file and deletes the backup. Any exception is logged
    /// rather than thrown.
    /// </summary>
    public void Uninstall(System.IO.TextWriter theLog) {
      try {
        if (executed) {
          System.IO.StreamReader sr = System.IO.File.OpenText(filename);
          String file = sr.ReadToEnd();
          sr.Close();

          
          String s = " CustomJSUrl=\"/_layouts/[%=System.Threading.Thread.CurrentThread.CurrentUICulture.LCID%]/sv.js\"";
          int idx = file.IndexOf(s);

          if (idx != -1) {
            // The search repeats after each cut, so every occurrence is removed, not just the
            // first.
            for (; idx != -1; ) {
              file = file.Substring(0, idx) + file.Substring(idx + s.Length);
              idx = file.IndexOf(s);
            }

            InstallationUtility.DeleteFileIfExists(filename);
            System.IO.StreamWriter sw = System.IO.File.CreateText(filename);
            sw.Write(file);
            sw.Close();

            // The backup is deleted, not restored, so the rewritten file, without the attribute,
            // is the copy that remains.
            InstallationUtility.DeleteFileIfExists(backupFilename);

            theLog.WriteLine("Removed CustomJSUrl tag from '" + filename + "'.");
            theLog.WriteLine("Removed backup file '" + backupFilename + "'.");
          }
        }
      } catch (Exception e) {
        theLog.WriteLine(String.Format("Exception thrown: {0}", e.ToString()));
      }
    }
  }
}

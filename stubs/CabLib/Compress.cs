// Stand-in for CabLib.Compress (a native cabinet library): packs the listed files into a
// cabinet with Debian's gcab, as the makecab stand-in does.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace CabLib
{
    public class Compress
    {
        /// <summary>
        /// Each entry of theFiles is { path on disk, name in the cabinet }.
        /// </summary>
        public void CompressFileList(ArrayList theFiles, string theCabFile, bool compress, bool storeFullPath, int splitSize)
        {
            string stage = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(stage);
            try
            {
                string names = "";
                foreach (string[] entry in theFiles)
                {
                    string name = entry[1].Replace('\\', '/');
                    string target = Path.Combine(stage, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(entry[0].Replace('\\', '/'), target, true);
                    names += " \"" + name + "\"";
                }
                string cab = Path.GetFullPath(theCabFile.Replace('\\', '/'));
                ProcessStartInfo psi = new ProcessStartInfo("gcab", (compress ? "-c -z \"" : "-c \"") + cab + "\"" + names);
                psi.WorkingDirectory = stage;
                psi.UseShellExecute = false;
                psi.RedirectStandardError = true;
                using (Process p = Process.Start(psi))
                {
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0) throw new Exception("gcab: " + err);
                }
            }
            finally
            {
                Directory.Delete(stage, true);
            }
        }
    }
}

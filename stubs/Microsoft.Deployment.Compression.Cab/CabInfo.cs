// Stand-in for WiX DTF's Microsoft.Deployment.Compression.Cab (CabInfo) and the ArchiveInfo base class that
// DTF keeps in Microsoft.Deployment.Compression.dll: the real one packs through Windows' cabinet.dll; this one
// packs the files into an MSZIP cabinet with Debian's gcab.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Microsoft.Deployment.Compression
{
    public abstract class ArchiveInfo
    {
        readonly string path;

        protected ArchiveInfo(string path)
        {
            this.path = Path.GetFullPath(path);
        }

        /// <summary>Packs the named files of sourceDirectory into the archive, under fileNames where given.</summary>
        public void PackFiles(string sourceDirectory, IList<string> sourceFileNames, IList<string> fileNames)
        {
            string stage = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(stage);
            try
            {
                var names = new List<string>();
                for (int i = 0; i < sourceFileNames.Count; i++)
                {
                    string name = fileNames != null && fileNames[i] != null ? fileNames[i] : sourceFileNames[i];
                    string target = Path.Combine(stage, name);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(Path.Combine(sourceDirectory, sourceFileNames[i]), target, true);
                    names.Add("\"" + name + "\"");
                }
                var gcab = new ProcessStartInfo("gcab", "-c -z \"" + path + "\" " + string.Join(" ", names))
                { WorkingDirectory = stage, UseShellExecute = false, RedirectStandardError = true };
                using (Process process = Process.Start(gcab))
                {
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                        throw new IOException("Cannot create cabinet " + path + ": " + error);
                }
            }
            finally
            {
                Directory.Delete(stage, true);
            }
        }
    }
}

namespace Microsoft.Deployment.Compression.Cab
{
    public class CabInfo : ArchiveInfo
    {
        public CabInfo(string path) : base(path)
        {
        }
    }
}

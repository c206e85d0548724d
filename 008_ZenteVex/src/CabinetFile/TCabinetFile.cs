using System;
using System.Diagnostics;
using System.IO;

namespace CabinetFile
{
    /// <summary>
    /// Reads a .cab (or InfoPath .xsn) file through cabextract: setting Name lists the cabinet,
    /// raising FileFound with a TFile for each entry; Extract writes one entry into
    /// OutputDirectory, keeping its inside path unless IgnoreInsidePath is set.
    /// </summary>
    public class TCabinetFile
    {
        private string name;
        private string outputDirectory = "";
        private bool ignoreInsidePath;

        public event EventHandler FileFound;

        public bool IgnoreInsidePath
        {
            get { return ignoreInsidePath; }
            set { ignoreInsidePath = value; }
        }

        public string OutputDirectory
        {
            get { return outputDirectory; }
            set { outputDirectory = value; }
        }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                string listing;
                using (Process process = Start("-l", name))
                {
                    listing = process.StandardOutput.ReadToEnd();
                    Finish(process);
                }
                // Entry lines read "size | date time | name".
                foreach (string line in listing.Split('\n'))
                {
                    string[] columns = line.TrimEnd('\r').Split('|');
                    if (columns.Length == 3 && columns[0].Trim().Length > 0 && Char.IsDigit(columns[0].Trim()[0]) && FileFound != null)
                    {
                        FileFound(new TFile(columns[2].Trim()), EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// theFullName is an entry's name as FileFound gave it.
        /// </summary>
        public void Extract(string theFullName)
        {
            string relative = theFullName.Replace('\\', '/');
            if (ignoreInsidePath)
            {
                relative = Path.GetFileName(relative);
            }
            string target = Path.Combine(outputDirectory, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            using (Process process = Start("-p", "-F", theFullName, name))
            {
                using (FileStream output = File.Create(target))
                {
                    process.StandardOutput.BaseStream.CopyTo(output);
                }
                Finish(process);
            }
        }

        private static Process Start(params string[] theArguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("cabextract");
            info.Arguments = "-q";
            foreach (string argument in theArguments)
            {
                info.Arguments += " \"" + argument.Replace('\\', Path.DirectorySeparatorChar).Replace("\"", "\\\"") + "\"";
            }
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        private static void Finish(Process theProcess)
        {
            string errors = theProcess.StandardError.ReadToEnd();
            theProcess.WaitForExit();
            if (theProcess.ExitCode != 0)
            {
                throw new IOException("cabextract failed: " + errors);
            }
        }
    }

    /// <summary>
    /// One entry of a cabinet file.
    /// </summary>
    public class TFile
    {
        private string fullName;

        public TFile(string theFullName)
        {
            fullName = theFullName;
        }

        /// <summary>
        /// The entry's name with its path inside the cabinet.
        /// </summary>
        public string FullName
        {
            get { return fullName; }
        }
    }
}

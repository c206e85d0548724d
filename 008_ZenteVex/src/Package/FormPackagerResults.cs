/*
 * Holds the files a packager produced, namely a main file, an optional temporary directory and
 * optional attachments, and owns them. Replacing MainFile with a different value deletes the
 * previous file from disk. Dispose deletes the main file, each attachment and then the whole
 * temporary directory. GetAllFiles supplies the list that Dispose deletes.
 */
using System;

using ZenteVex.SVCore;
using ZenteVex.SVConfig;

using System.Collections;
using System.Web.Services;

using System.Resources;
using System.IO;
using System.Drawing.Imaging;

namespace ZenteVex.Package
{
    /// <summary>
    /// Summary description for FormPackagerResults.
    /// </summary>
    public class FormPackagerResults : IDisposable
    {
        #region Member variables

        private string mainFile;
        private string temporaryDirectory;
        private string[] attachments;
        #endregion

        #region Constructors
        public FormPackagerResults(string theMainFile)
        {
            mainFile = theMainFile;
        }

        public FormPackagerResults(string theMainFile, string theTemporaryDirectory)
        {
            mainFile = theMainFile;
            temporaryDirectory = theTemporaryDirectory;
        }

        public FormPackagerResults(string theMainFile, string theTemporaryDirectory, string[] theAttachments)
        {
            mainFile = theMainFile;
            temporaryDirectory = theTemporaryDirectory;
            attachments = theAttachments;
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Files already gone are skipped by the existence check, so Dispose can run more than
            // once.
            IList files = GetAllFiles();
            foreach (string Filename in files)
            {
                if (File.Exists(Filename))
                {
                    File.Delete(Filename);
                }
            }

            if (temporaryDirectory != null && Directory.Exists(temporaryDirectory))
            {
                // The delete is recursive, so everything under the directory goes, including files
                // not listed in the results.
                Directory.Delete(temporaryDirectory, true);
            }
        }

        public override string ToString()
        {
            StringWriter theString = new StringWriter();
            theString.Write("Main File: ");
            theString.Write(this.mainFile);
            if (this.temporaryDirectory != null)
            {
                theString.Write(", Temporary Directory: ");
                theString.Write(this.temporaryDirectory);
            }
            if (this.attachments != null)
            {
                theString.Write(", Attachments: ");
                foreach (string s in attachments)
                {
                    theString.Write(s);
                    theString.Write(" ");
                }
            }
            theString.Close();
            // Gives e.g. "Main File: a.mht, Temporary Directory: C:\t, Attachments: x.doc y.pdf "
            // with a trailing space.
            return theString.ToString();
        }
        #endregion

        public IList GetAllFiles()
        {
            // Builds a new list on each call, so callers cannot change the stored attachments
            // through it.
            ArrayList files = new ArrayList();

            if (mainFile != null)
            {
                files.Add(mainFile);
            }

            if (attachments != null)
            {
                for (int i = 0; i < attachments.Length; i++)
                {
                    files.Add(attachments[i]);
                }
            }

            return files;
        }

        public string MainFile
        {
            get
            {
                return mainFile;
            }

            set
            {
                // Setting a different path, null included, deletes the file at the old path;
                // setting the same path keeps it.
                if (mainFile != null && mainFile != value && File.Exists(mainFile))
                {
                    File.Delete(mainFile);
                }
                mainFile = value;
            }
        }

        public string[] Attachments
        {
            get
            {
                return attachments;
            }
        }
    }
}

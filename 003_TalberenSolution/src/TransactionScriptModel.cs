using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;

namespace Talberen.Solution
{
    /// <summary>
    /// TransactionScript model.
    /// </summary>
    public class TransactionScriptModel
    {
        TransactionScriptsCollection _transactionScripts;
        private bool _isModelDirty;
        private String _transactionScriptsDirectory = String.Empty;

        /// <summary>
        /// Creates an instance of TransactionScriptModel
        /// </summary>
        public TransactionScriptModel()
        {
            _transactionScripts = new TransactionScriptsCollection();
        }

        /// <summary>
        /// Creates an instance of TransactionScriptModel
        /// </summary>
        public TransactionScriptModel(string ptransactionScriptsDirectory)
        {
            _transactionScriptsDirectory = ptransactionScriptsDirectory;
            _transactionScripts = new TransactionScriptsCollection();
        }

        /// <summary>
        /// List of TRANSACTION scripts.
        /// </summary>
        public List<TransactionScript> TransactionScripts
        {
            get {return _transactionScripts.Scripts;}
        }

        /// <summary>
        /// Directory to store TRANSACTION scripts.
        /// </summary>
        [XmlIgnore]
        public string TransactionScriptsDirectory
        {
            get { return _transactionScriptsDirectory; }
            set { _transactionScriptsDirectory = value; }
        }

        /// <summary>
        /// Gets or Sets whether the model is modified.
        /// </summary>
        [XmlIgnore]
        public bool IsModelDirty
        {
            get { return _isModelDirty; }
            set { _isModelDirty = value; }
        }

        /// <summary>
        /// Used to Add Transaction scripts to the solution.
        /// </summary>
        /// <param name="filePath">TRANSACTION script path.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript AddScript(string filePath)
        {
            // The file is checked only by its ".txr" extension, with case ignored; the content is
            // not inspected.
            bool isValid = ValidateScriptName(filePath);
            if (isValid)
            {
                // The file is copied into the scripts directory only when no script with the same
                // file name is stored; a duplicate is left to the collection to reject.
                string destinationPath = IsDuplicateScript(Path.GetFileName(filePath))
                    ? Path.Combine(_transactionScriptsDirectory, Path.GetFileName(filePath))
                    : CopyFile(filePath);
                ITalberenScript script = _transactionScripts.AddScript(destinationPath);
                this.IsModelDirty = true;
                return script;
            }
            else 
            {
                throw new Exception("Error: The selected file is not a TRANSACTION Script.");
            }
        }

        /// <summary>
        /// Used to Update Transaction scripts to the solution.
        /// </summary>
        /// <param name="filePath">TRANSACTION script path.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript UpdateScript(string filePath)
        {
            // An invalid extension returns null without an exception, unlike AddScript.
            bool isValid = this.ValidateScriptName(filePath);
            ITalberenScript script = null;
            if (isValid)
            {
                script = this._transactionScripts.GetScriptByName(Path.GetFileName(filePath));
                if (script != null)
                {
                    this.CopyFile(filePath);
                    this.IsModelDirty = true;
                }
                else
                {
                    throw new Exception("Unable to ovewrite script. Script does not exist in the solution.");
                }
            }

            return script;
        }

        /// <summary>
        /// Opens TRANSACTION Script in Editor.
        ///   Copy to temp and the Open the file.
        /// </summary>
        /// <param name="fileName">TRANSACTION script path.</param>
        public void Open(string fileName)
        {
            string sourcePath = Path.Combine(_transactionScriptsDirectory, fileName);
            if (File.Exists(sourcePath))
            {
                string temp = Path.GetTempPath();
                // Path.GetTempPath ends in a separator, so this gives the "Scripts" folder in
                // temp. CreateDirectory does nothing if the folder already exists.
                DirectoryInfo di = Directory.CreateDirectory(temp + "Scripts");
                string filePath = Path.Combine(di.FullName, fileName);

                // The editor opens a temp copy, so edits there never reach the stored script
                // unless the file is added or updated again.
                File.Copy(sourcePath, filePath, true);

                ProcessStartInfo sInfo = new ProcessStartInfo(filePath);
                // The copy is opened with the program registered for its extension through the
                // shell.
                Process.Start(sInfo);
            }
            else
            {
                throw new Exception("The file- '" + fileName + "' was not found.");
            }
        }

        /// <summary>
        /// Deletes TRANSACTION Script from file system.
        /// </summary>
        /// <param name="fileName">TRANSACTION script path.</param>
        public bool Delete(String fileName)
        {
            string strPath = Path.Combine(_transactionScriptsDirectory, fileName);
            // The file is deleted before the entry is removed; a missing file throws and leaves
            // the entry in place.
            if (File.Exists(strPath))
            {
                File.Delete(strPath);
                bool result = _transactionScripts.RemoveScript(fileName);
                // The model is marked dirty even when no entry matched and false is returned.
                this.IsModelDirty = true;
                return result;
            }
            else
            {
                throw new Exception("The file- '" + fileName + "' was not found.");
            }
        }

        /// <summary>
        /// Export TRANSACTION Script to given destination path
        /// </summary>
        /// <param name="destination">The output path.</param>
        public void Export(String destination, string filename)
        {
            // Only the destination's extension is checked; the source script is not checked to
            // exist, so File.Copy throws when it is missing.
            if (ValidateScriptName(destination))
            {
                File.Copy(Path.Combine(_transactionScriptsDirectory, filename), destination, true);
            }
            else
            {
                throw new Exception("Extension of file- '" + Path.GetFileName(destination) + "' is not valid.");
            }
        }

        /// <summary>
        /// Retrieves a handle to the TRANSACTION script.
        /// </summary>
        /// <param name="scriptName">The name of the script to be retrieved.</param>
        /// <returns></returns>
        public ITalberenScript GetScriptByName(string scriptName)
        {
            return _transactionScripts.GetScriptByName(scriptName);
        }

        /// <summary>
        /// Determines whether TRANSACTION Script already exits
        /// </summary>
        /// <param name="scriptName">The name of the script to be checked.</param>
        /// <returns></returns>
        public bool IsDuplicateScript(string scriptName)
        {
            return _transactionScripts.IsDuplicateScript(scriptName);
        }

        private bool ValidateScriptName(string filename)
        {
            bool result = false;
            string extension = Path.GetExtension(filename);
            string reqdExtn = ".txr";
            result = String.Equals(extension, reqdExtn, StringComparison.InvariantCultureIgnoreCase);
            return result;
        }

        private string CopyFile(string source)
        {
            string filename = Path.GetFileName(source);
            string dest = Path.Combine(_transactionScriptsDirectory, filename);
            // An existing file of the same name in the scripts directory is replaced.
            File.Copy(source, dest, true);
            return dest;
        }
    }
}

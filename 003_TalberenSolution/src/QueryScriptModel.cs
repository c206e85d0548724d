/*
 * Manages the QUERY script files kept in one scripts directory, together with the collection that
 * records them. Adding or updating checks the .qsq extension and copies the file into the
 * directory; a new script also has its copy registered. Deleting removes the file and then the
 * entry. Each change sets IsModelDirty, which nothing here clears. Open and Export copy files out
 * of the directory without touching the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace Talberen.Solution
{
	public class QueryScriptModel
	{
        private QueryScriptsCollection _queryScripts;
        private bool _isModelDirty;
        private string _queryScriptsDirectory=string.Empty;

        /// <summary>
        /// Leaves the directory empty, so Path.Combine yields bare file names, which resolve
        /// against the current working directory.
        /// </summary>
        public QueryScriptModel()
        {
            _queryScripts = new QueryScriptsCollection();
            return;
        }

        public QueryScriptModel(string pqueryScriptsDirectory)
        {
            _queryScriptsDirectory = pqueryScriptsDirectory;
            _queryScripts = new QueryScriptsCollection();
            return;
        }

        public List<QueryScript> QueryScripts
        {
            get { return _queryScripts.Scripts; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string QueryScriptsDirectory
        {
            get { return _queryScriptsDirectory; }
            set { _queryScriptsDirectory = value; }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsModelDirty
        {
            get { return _isModelDirty; }
            set { _isModelDirty = value; }
        }

        /// <summary>
        /// Checks run in order: extension, then duplicate file name, then copy. The file is copied
        /// into the scripts directory, overwriting any file of that name, and the collection
        /// receives the copied path rather than the source.
        /// </summary>
        public ITalberenScript AddScript(string filePath)
        {
            bool isValidPath = ValidateScriptName(filePath);
            if (isValidPath)
            {
                if (_queryScripts.IsDuplicateScript(System.IO.Path.GetFileName(filePath)))
                {
                    throw new Exception("Unable to add script. \n" + "Error: Duplicate Script name.");
                }
                string untitledFilePath = CopyFile(filePath);
                ITalberenScript qs = _queryScripts.AddScript(untitledFilePath);
				IsModelDirty = true;
                return qs;
            }
            else
            {
                throw new Exception("Error: The selected file is not a QUERY Script.");
            }
        }

        /// <summary>
        /// An invalid extension returns null without throwing, while a valid name not in the
        /// collection throws. Only the file is overwritten; the collection entry stays as it was.
        /// </summary>
        public ITalberenScript UpdateScript(string filePath)
        {
            bool isValidPath = ValidateScriptName(filePath);
            ITalberenScript qs = null;
            if (isValidPath)
            {
                qs = _queryScripts.GetScriptByName(System.IO.Path.GetFileName(filePath));
                if (qs != null)
                {
                    CopyFile(filePath);
                    IsModelDirty = true;
                }
                else
                {
                    throw new Exception("Unable to ovewrite script. Script does not exist in the solution.");
                }
            }
            return qs;
        }

        /// <summary>
        /// The script is copied into a Scripts folder under the temp path, overwriting an earlier
        /// copy, and the started process gets that copy, so edits made there don't reach the stored
        /// file. GetTempPath ends in a separator, so the concatenation names a subfolder.
        /// </summary>
        public void Open(string fileName)
        {
            string filePath = System.IO.Path.Combine(_queryScriptsDirectory, fileName);
            if (File.Exists(filePath))
            {
                string tempDir = Path.GetTempPath();
                DirectoryInfo tempInfo = Directory.CreateDirectory(tempDir + "Scripts");
                string qsqTempFile=Path.Combine(tempInfo.FullName, fileName);
                File.Copy(filePath,qsqTempFile,true);
                ProcessStartInfo qsqProcess= new ProcessStartInfo(qsqTempFile);
                Process.Start(qsqProcess);
            }
            else
            {
                throw new Exception("The file- '" + fileName + "' was not found.");
            }
        }

        /// <summary>
        /// The file is deleted before the entry is removed. The model is marked dirty even when the
        /// collection had no entry and false is returned.
        /// </summary>
        public bool Delete(string fileName)
        {
            string filePath = System.IO.Path.Combine(_queryScriptsDirectory, fileName);
            if (File.Exists(filePath))
            {
                File.Delete(System.IO.Path.Combine(_queryScriptsDirectory, fileName));
                bool isDeleted = _queryScripts.RemoveScript(fileName);
				IsModelDirty = true;
                return isDeleted;
                
            }
            else
            {
                throw new Exception("The file- '" + fileName + "' was not found.");
            }            
        }

        /// <summary>
        /// The destination's extension is checked, not the source's, and an existing destination
        /// file is overwritten.
        /// </summary>
        public void Export(string destination, string filename)
        {
            bool validExtn = ValidateScriptName(destination);
            if (validExtn)
            {
                File.Copy(System.IO.Path.Combine(_queryScriptsDirectory, filename), destination, true);
            }
            else
            {
                throw new Exception("Extension of file- '" + Path.GetFileName(destination) + "' is not valid.");
            }
        }

		public ITalberenScript GetScriptByName(string scriptName)
		{
			return _queryScripts.GetScriptByName(scriptName);
		}

		public bool IsDuplicateScript(string scriptName)
		{
			return _queryScripts.IsDuplicateScript(scriptName);
		}

        /// <summary>
        /// Compares only the last extension, ignoring case: "a.QSQ" passes and "a.qsq.bak" fails.
        /// </summary>
        private bool ValidateScriptName(string filename)
        {
            bool validity = false;
            string fileExtn = System.IO.Path.GetExtension(filename);
            string reqdExtn = ".qsq";
            validity = String.Equals(fileExtn, reqdExtn, StringComparison.InvariantCultureIgnoreCase);
            return validity;
        }

        /// <summary>
        /// Returns the full destination path inside the scripts directory.
        /// </summary>
        private string CopyFile(string source)
        {
            string filename = System.IO.Path.GetFileName(source);
            string destination = System.IO.Path.Combine(_queryScriptsDirectory, filename);
            File.Copy(source, destination, true);
            return destination;
        }
	}
}

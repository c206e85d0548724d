using System;
using System.Collections.Generic;

namespace Talberen.Solution
{
    /// <summary>
    /// TRANSACTION scripts collection.
    /// </summary>
    public class TransactionScriptsCollection : ITalberenScriptsCollection
    {
        private List<TransactionScript> _scripts;

        /// <summary>
        /// Creates an instance of TransactionScriptsCollection
        /// </summary>
        public TransactionScriptsCollection()
        {
            this.Scripts = new List<TransactionScript>();
        }

        /// <summary>
        /// Gets or sets the list of TRANSACTION scripts.
        /// </summary>
        public List<TransactionScript> Scripts
        {
            get { return _scripts; }
            set { _scripts = value; }
        }

        /// <summary>
        /// Indexer to the list of TRANSACTION scripts.
        /// </summary>
        /// <param name="i">Index of the TRANSACTION script in the collection.</param>
        /// <returns>A handle to the TRANSACTION script.</returns>
        public ITalberenScript this[int i]
        {
            get { return this.Scripts[i]; }
        }

        /// <summary>
        /// Used to add TRANSACTION script to the model.
        /// </summary>
        /// <param name="script">TRANSACTION Script object.</param>
        public void AddScript(ITalberenScript script)
        {
            if (script is TransactionScript)
            {
                // Both the script name and the web service name must be unique, with case ignored,
                // and the script-name error takes precedence when both are duplicates.
                bool isDuplicateScript = IsDuplicateScript(script.ScriptName);
                bool isDuplicateWebService = IsDuplicateWebService(script.WebServiceName);

                if (!isDuplicateScript)
                {
                    if (!isDuplicateWebService)
                    {
                        this.Scripts.Add((TransactionScript)script);
                    }
                    else
                    {
                        throw new Exception("Unable to add script. \nError: Duplicate WebService name.");
                    }
                }
                else
                {
                    throw new Exception("Unable to add script. \nError: Duplicate Script name.");
                }
            }
            else
            {
                throw new Exception("Script is not a TRANSACTION script.");
            }
        }

        /// <summary>
        /// Used to add TRANSACTION script to the model.
        /// </summary>
        /// <param name="filePath">Fullpath of the TRANSACTION script.</param>
        /// <param name="webServiceName">WebServiceName of TRANSACTION script.</param>
        /// <param name="webServiceDescription">WebServiceDescription of TRANSACTION script.</param>
        /// <param name="isOverwriteAllowed">IsOverwriteAllowed specifies whether overwriting webservice is allowed.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript AddScript(string filePath, string webServiceName, string webServiceDescription, bool isOverwriteAllowed) 
        {
            TransactionScript script = new TransactionScript(filePath, webServiceName, webServiceDescription, isOverwriteAllowed);
            this.AddScript(script);
            return script;
        }

        /// <summary>
        /// Used to add TRANSACTION script to the model.
        /// </summary>
        /// <param name="filePath">Fullpath of the TRANSACTION script.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript AddScript(string filePath)
        {
            TransactionScript script = new TransactionScript(filePath);
            this.AddScript(script);
            return script;
        }

        /// <summary>
        /// Remove a TRANSACTION script of the specified name.
        /// </summary>
        /// <param name="scriptName">Name of the TRANSACTION script to be removed.</param>
        /// <returns>bool</returns>
        public bool RemoveScript(string scriptName)
        {
            bool isOk = false;
            if (Scripts.Count > 0)
            {
                TransactionScript script = (TransactionScript)GetScriptByName(scriptName);
                if (script != null)
                {
                    isOk = Scripts.Remove(script);
                }
            }
            return isOk;
        }

        /// <summary>
        /// Retrieves a copy of the TRANSACTION script of the specified GUID.
        /// </summary>
        /// <param name="Guid">Guid of the TRANSACTION script to be retrieved.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript GetScriptByGuid(Guid guid)
        {
            // The list's own object is returned, not a copy, so changes to it affect the
            // collection.
            ITalberenScript script = _scripts.Find(l => l.Id == guid);
            return script;
        }

        /// <summary>
        /// Retrieves a copy of the TRANSACTION script of the specified name.
        /// </summary>
        /// <param name="scrName">Name of the TRANSACTION script to be retrieved.</param>
        /// <returns>ITalberenScript</returns>
        public ITalberenScript GetScriptByName(string scriptName)
        {
            ITalberenScript script = _scripts.Find(l => String.Compare(l.ScriptName, scriptName, StringComparison.InvariantCultureIgnoreCase) == 0);
            return script;
        }

        /// <summary>
        /// Determines whether TRANSACTION script of specified name already exists.
        /// </summary>
        /// <param name="scrName">Name of the TRANSACTION script.</param>
        /// <returns></returns>
        public bool IsDuplicateScript(string scriptName)
        {
            return GetScriptByName(scriptName) != null;
        }

        /// <summary>
        /// Determines whether any TRANSACTION script already publishes webservice of specified name.
        /// </summary>
        /// <param name="webServiceName">Name of the webservice.</param>
        /// <returns></returns>
        public bool IsDuplicateWebService(string webServiceName)
        {
            // Scripts whose web service name was never set hold null, and two nulls compare equal,
            // so such a script makes another null name a duplicate.
            ITalberenScript script = _scripts.Find(l => String.Compare(l.WebServiceName, webServiceName, StringComparison.InvariantCultureIgnoreCase) == 0);
            return script != null;
        }

        /// <summary>
        /// Obtains the count for TRANSACTION scripts.
        /// </summary>
        /// <returns></returns>
        public int GetScriptsCount()
        {
            return Scripts.Count;
        }
    }
}

using System;
using System.Collections.Generic;

namespace Talberen.Solution
{
    /// <summary>
    /// Holds only QueryScript instances; AddScript rejects any other script type, and script names
    /// and web service names are each unique regardless of case.
    /// </summary>
    public class QueryScriptsCollection : ITalberenScriptsCollection
    {
        private List<QueryScript> _scripts;

        public QueryScriptsCollection()
        {
            Scripts = new List<QueryScript>();
        }

        #region Properties
        /// <summary>
        /// Excluded from XML serialization, so the list is not written or read through this
        /// property by the XML serializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]        
        public List<QueryScript> Scripts 
        {
            get { return _scripts; }  
            set { _scripts = value; }

        }

        /// <summary>
        /// Indexes the list directly, so an index outside 0..count-1 throws rather than returning
        /// null.
        /// </summary>
        public ITalberenScript this[int index]
        {
            get { return Scripts[index]; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Both duplicate checks run before either is acted on; when both names clash, the
        /// script-name error is the one reported. Nothing is added when an exception is thrown.
        /// </summary>
        public void AddScript(ITalberenScript script)
        {
            if (script is QueryScript)
            {
                // Name comparisons are case-insensitive under the invariant culture, so "Orders"
                // and "ORDERS" count as the same script.
                bool isDuplicate = IsDuplicateScript(script.ScriptName);
                bool isDuplicateWebService = IsDuplicateWebService(script.WebServiceName);

                if (!isDuplicate)
                {
                    if (!isDuplicateWebService)
                    {
                        Scripts.Add((QueryScript)script);
                    }
                    else
                    {
                        throw new Exception("Unable to add script. \n" + "Error: Duplicate WebService name.");
                    }                    
                }
                else
                {
                    throw new Exception("Unable to add script. \n" + "Error: Duplicate Script name.");
                }
            }
            else
            {
                throw new Exception("Script is not a QUERY script.");
            }
            
        }

        /// <summary>
        /// Adds query script to solution.
        /// </summary>
        /// <param name="filePath">Query script file name.</param>
        /// <param name="webServiceName">WebService name.</param>
        /// <param name="webServiceDescription">WebService description.</param>
        /// <param name="isOverwriteAllowed">If "true" - solution scripts deployment won't check for existing web service and overwrite it if it exists.</param>
        /// <returns>Query script object.</returns>
        public ITalberenScript AddScript(string filePath, string webServiceName, string webServiceDescription, bool isOverwriteAllowed)
        {
            // Fixed defaults are passed here: low system usage level, false and zero for the last
            // two arguments.
            QueryScript script = new QueryScript(filePath, webServiceName, webServiceDescription, isOverwriteAllowed, SystemUsageLevel.Low, false, 0);
            // May throw on a duplicate name; the new script is then not added and is never
            // returned.
            AddScript(script);
            return script;
        }


        /// <summary>
        /// Adds query script to solution.
        /// </summary>
        /// <param name="filePath">Query script file name.</param>
        /// <returns>Query script object.</returns>
        public ITalberenScript AddScript(string filePath)
        {
            QueryScript script = new QueryScript(filePath);
            AddScript(script);
            return script;
        }


        /// <summary>
        /// Removes query script from solution.
        /// </summary>
        /// <param name="scriptName">Query script name.</param>
        /// <returns>"true" - if script is succcessfully delete or "false" - if there's no such script.</returns>
        public bool RemoveScript(string scriptName)
        {
            bool retVal = false;
            // With an empty list this returns false without looking up the name.
            if ( Scripts.Count > 0)
            {
                QueryScript script= (QueryScript) GetScriptByName(scriptName);
                if (script != null)
                {
                    // Removes the instance found by case-insensitive name, so the caller's
                    // spelling need not match exactly.
                    retVal = Scripts.Remove(script);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Finds query script in the solution by its GUID.
        /// </summary>
        /// <param name="guid">Query script GUID.</param>
        /// <returns>Query script or "null" if no script found.</returns>
        public ITalberenScript GetScriptByGuid(Guid guid)
        {
            // Returns the first match only; null when no script has this Id.
            ITalberenScript script = _scripts.Find(
                delegate(QueryScript scr) { return scr.Id == guid; }
            );

            return script;
        }


        /// <summary>
        /// Finds query script in the solution by its name.
        /// </summary>
        /// <param name="scriptName">Query script name.</param>
        /// <returns>Query script or "null" if no script found.</returns>
        public ITalberenScript GetScriptByName(string scriptName)
        {
            ITalberenScript script = _scripts.Find(
                delegate(QueryScript src) 
                { 
                    return String.Compare(src.ScriptName,scriptName, StringComparison.InvariantCultureIgnoreCase) == 0; 
                }
            );

            return script;
        }

        /// <summary>
        /// Checks if the script with such name already exists.
        /// </summary>
        /// <param name="scriptName">Script name to be checked.</param>
        /// <returns>True - if duplicate script exitst. Else - False.</returns>
        public bool IsDuplicateScript(string scriptName)
        {
            var result = (GetScriptByName(scriptName) != null);
            return result;
        }

        /// <summary>
        /// Checks if service name is duplicate.
        /// </summary>
        /// <param name="webServiceName">Service name to be checked.</param>
        /// <returns>True - if duplicate. False - if not duplicate.</returns>
        public bool IsDuplicateWebService(string webServiceName)
        {
            // Case-insensitive under the invariant culture, matching the script-name check.
            ITalberenScript script = _scripts.Find(
                delegate(QueryScript src) { return String.Compare(src.WebServiceName, webServiceName, StringComparison.InvariantCultureIgnoreCase) == 0; }
            );

            var result = (script != null);
            return result;
        }


        /// <summary>
        /// Returns query Scripts count.
        /// </summary>
        /// <returns>Query scripts number.</returns>
        public int GetScriptsCount()
        {
            return Scripts.Count; 
        }


        #endregion
    }
}

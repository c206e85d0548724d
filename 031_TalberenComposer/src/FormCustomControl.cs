/*
 * Base for controls that render their own markup. Derived classes get their template values from
 * getVariantValue, which prefers a deployment variant keyed "binding>parameter" over the json
 * default and XML-escapes the result.
 */
using System.Collections.Generic;
using System.Security;

namespace Talberen.Composer
{
    abstract class FormCustomControl : FormControl
    {
        /* json object */
        public string binding { get; set; }
        public string ProcessDefinitionName { get; set; }
        public string SolutionName {get;set;}
        /// <summary>
        /// Must be assigned before processCustomControl runs, because getVariantValue calls
        /// ContainsKey on it.
        /// </summary>
        public Dictionary<string, DeploymentVariant> DeploymentVariants = null;

        // should be implemented in the derived
        public abstract string processCustomControl();
        
        protected string getVariantValue(string binding,string parameter,string defaultValue)
        {
            // Example: binding "formInstance.Requests.X" and parameter "TaskName" give the key
            // "formInstance.Requests.X>TaskName".
            string variant = binding + ">" + parameter;
            if(DeploymentVariants.ContainsKey(variant))
            {
                return escapeString(DeploymentVariants[variant].Value);
            }

            return escapeString(defaultValue);
        }

        private string escapeString(string s)
        {
            // A null value is passed through unescaped.
            if (s == null)
            {
                return null;
            }

            return Utils.XmlEscape(s);
        }
    }
}

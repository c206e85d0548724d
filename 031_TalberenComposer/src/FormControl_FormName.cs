/*
 * Builds the form-name control text from the ctlFormName resource. Before the template names go
 * through getVariantValue, scopeNameTemplates rewrites the comma-separated template_name list
 * against the inherited SolutionName. The other strings pass through as set, and
 * force_title_update becomes "-1" or "0". processCustomControl returns Utils.ReplaceKeys of the
 * resource with the resulting table, so template_name must be non-null before it runs.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_FormName : FormCustomControl
    {
        /// <summary>
        /// Entries that begin with this prefix are emitted with the prefix stripped and without the
        /// SolutionName scope.
        /// </summary>
        static readonly string GLOBAL_PREFIX = "global_nt:";
        public string template_name { get; set; }
        public string field_name { get; set; }
        public string field_description { get; set; }
        public string url_field_name { get; set; }
        public string run_at { get; set; }
        public bool force_title_update { get; set; }
        public string process_definition_name { get; set; }
        public string process_definition_version { get; set; }
        public string form_definition_version { get; set; }

        public override string ToString()
        {
            return "FormControl_FormName: " +
                "binding(" + binding + ") " +
                "template_name(" + template_name + ") " +
                "field_name(" + field_name + ") " +
                "field_description(" + field_description + ") " +
                "url_field_name(" + url_field_name + ") " +
                "run_at(" + run_at + ") " +
                "force_title_update(" + force_title_update + ") " +
                "process_definition_name(" + process_definition_name + ") " +
                "process_definition_version(" + process_definition_version + ") " +
                "form_definition_version(" + form_definition_version + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // The third argument handed to getVariantValue is the scoped list, not template_name
            // itself.
            h["TemplateName"] = getVariantValue(binding, "TemplateName", scopeNameTemplates());
            h["FieldName"] = getVariantValue(binding, "FieldName", field_name);
            h["FieldDescription"] = getVariantValue(binding, "FieldDescription", field_description);
            h["UrlFieldName"] = getVariantValue(binding, "UrlFieldName", url_field_name);
            h["ProcessDefinitionName"] = getVariantValue(binding, "ProcessDefinitionName", process_definition_name);
            h["ProcessDefinitionVersion"] = getVariantValue(binding, "ProcessDefinitionVersion", process_definition_version);
            h["FormDefinitionVersion"] = getVariantValue(binding, "FormDefinitionVersion", form_definition_version);
            h["RunAt"] = getVariantValue(binding, "RunAt", run_at);
            h["ForceTitleUpdate"] = getVariantValue(binding, "ForceTitleUpdate", force_title_update == true ? "-1" : "0");
            return Utils.ReplaceKeys(Resources.ctlFormName, h);
        }

        /// <summary>
        /// Splits template_name on commas, trims each entry and rejoins the entries with commas.
        /// Entries starting with "/" pass unchanged, global-prefixed ones lose the prefix, and all
        /// others get SolutionName plus ":" in front. With SolutionName "Sol", "A, /s/x,
        /// global_nt:B" gives "Sol:A,/s/x,B". Empty entries add no text but still get their comma,
        /// so "A,,B" gives "Sol:A,,Sol:B". A null template_name throws at Split.
        /// </summary>
        private string scopeNameTemplates()
        {
            string outnames = "";
            string[] ntnames = template_name.Split(new[] { ',' });
            for (int i=0; i<ntnames.Length; i++)
            {
                if (i > 0)
                {
                    outnames += ",";
                }
                string scoped = ntnames[i].Trim();
                if (scoped.StartsWith("/")) // sharepoint
                {
                    outnames += scoped;
                }
                else if (scoped.Length > 0) // nt
                {
                    if (scoped.StartsWith(GLOBAL_PREFIX))
                    {
                        outnames += scoped.Substring(GLOBAL_PREFIX.Length);
                    }
                    else
                    {
                        outnames += SolutionName + ":" + scoped;
                    }
                }
            }
            return outnames;
        }
    }
}

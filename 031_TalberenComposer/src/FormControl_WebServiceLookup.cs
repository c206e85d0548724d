/*
 * Turns a web-service lookup control's settings into an output string. Seven settings go through
 * the inherited getVariantValue with the raw binding; the binding itself is reduced with
 * Utils.getXPathName before being stored. The filled Hashtable and the ctlWebserviceLookup
 * resource template go to Utils.ReplaceKeys, whose result is returned.
 */
using System.Collections;

namespace Talberen.Composer
{
    internal class FormControl_WebServiceLookup : FormCustomControl
    {
        public string webServiceName { get; set; }
        public string lookupType { get; set; }
        public string fieldBinding { get; set; }
        public string lovFieldName { get; set; }
        public string windowHeight { get; set; }
        public string windowWidth { get; set; }
        public string pageSize { get; set; }

        /// <summary>
        /// Unlike the other controls' ToString, binding is shown after Utils.getXPathName rather
        /// than raw.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_WebServiceLookup: " +
                    "binding(" + Utils.getXPathName(binding) + ") " +
                    "webserviceName(" + webServiceName + ") " +
                    "lookupType(" + lookupType + ") " +
                    "fieldBinding(" + fieldBinding + ") " +
                    "lovFieldName(" + lovFieldName + ") " +
                    "windowHeight(" + windowHeight + ") " +
                    "windowWidth(" + windowWidth + ") " +
                    "pageSize(" + pageSize + ")";
        }

        /// <summary>
        /// Window sizes and page size are strings and are passed through unchanged, with no numeric
        /// parsing or range check here.
        /// </summary>
        public override string processCustomControl()
        {
            Hashtable myHash = new Hashtable();
            // Only the stored "binding" entry uses the getXPathName form; every getVariantValue
            // call below still receives the unmodified binding.
            myHash["binding"] = Utils.getXPathName(binding);
            myHash["WebserviceName"] = getVariantValue(binding, "WebserviceName", webServiceName);
            myHash["LookupType"] = getVariantValue(binding, "LookupType", lookupType);
            myHash["FieldBinding"] = getVariantValue(binding, "FieldBinding", fieldBinding);
            myHash["LOVFieldName"] = getVariantValue(binding, "LOVFieldName", lovFieldName);
            myHash["WindowHeight"] = getVariantValue(binding, "WindowHeight", windowHeight);
            myHash["WindowWidth"] = getVariantValue(binding, "WindowWidth", windowWidth);
            myHash["PageSize"] = getVariantValue(binding, "PageSize", pageSize);

            // The returned string is whatever ReplaceKeys makes of the template and these eight
            // entries.
            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlWebserviceLookup, myHash);
        }

    }
}

/*
 * Builds the SAP lookup control text from the ctlSAPLookup resource. Six strings go through
 * getVariantValue under the binding, and Utils.ReplaceKeys combines them with the resource.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_SAPLookup : FormCustomControl
    {
        public string webServiceName { get; set; }
        public string sapField { get; set; }
        public string fieldBinding { get; set; }
        public string windowHeight { get; set; }
        public string windowWidth { get; set; }
        /// <summary>
        /// The window sizes and pageSize stay strings and are passed on unparsed.
        /// </summary>
        public string pageSize { get; set; }

        public override string ToString()
        {
            return "FormControl_SAPWebService: " +
                "binding(" + Utils.getXPathName(binding) + ") " +
                "webserviceName(" + webServiceName + ") " +
                "sapField(" + sapField + ") " +
                "fieldBinding(" + fieldBinding + ") " +
                "windowHeight(" + windowHeight + ") " +
                "windowWidth(" + windowWidth + ") " +
                "pageSize(" + pageSize + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Both the binding key and ToString use Utils.getXPathName of the binding, while
            // getVariantValue still gets the raw binding.
            h["binding"] = Utils.getXPathName(binding);
            h["WebserviceName"] = getVariantValue(binding, "WebserviceName", webServiceName);
            // sapField goes through Utils.getXPathName before getVariantValue, so the third
            // argument is that result; fieldBinding, by contrast, goes in as set.
            h["SAPField"] = getVariantValue(binding, "SAPField", Utils.getXPathName(sapField));
            h["FieldBinding"] = getVariantValue(binding, "FieldBinding", fieldBinding);
            h["WindowHeight"] = getVariantValue(binding, "WindowHeight", windowHeight);
            h["WindowWidth"] = getVariantValue(binding, "WindowWidth", windowWidth);
            h["PageSize"] = getVariantValue(binding, "PageSize", pageSize);
            return Utils.ReplaceKeys(Resources.ctlSAPLookup, h);
        }

    }
}

/*
 * Builds the SAP web service control text from the ctlSAPService resource. Strings go through
 * getVariantValue under the binding, and the three run flags become "True" or "False" rather than
 * the "-1"/"0" used by sibling controls. The WebServiceNameArray value is turned into a serialized
 * list by formatArray and then escaped with Utils.XmlEscape. The table then goes with the resource
 * to Utils.ReplaceKeys.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_SAPWebService : FormCustomControl
    {

        public string webServiceName { get; set; }
        public string webServiceNameArray { get; set; }
        public string buttonLabel { get; set; }
        public bool runWhenButtonPressed { get; set; }
        public bool runWhenFormLoads { get; set; }
        public bool runWhenFieldChanges { get; set; }
        public string autoRunField { get; set; }
        public string ordinal { get; set; }

        public override string ToString()
        {
            return "FormControl_SAPWebService: " +
                "binding(" + binding + ") " +
                "webServiceName(" + webServiceName + ") " +
                "webServiceNameArray(" + webServiceNameArray + ") " +
                "buttonLabel(" + buttonLabel + ") " +
                "runWhenButtonPressed(" + runWhenButtonPressed + ") " +
                "runWhenFormLoads(" + runWhenFormLoads + ") " +
                "runWhenFieldChanges(" + runWhenFieldChanges + ") " +
                "autoRunField(" + autoRunField + ") " +
                "ordinal(" + ordinal + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            h["binding"] = binding;
            h["WebServiceName"] = getVariantValue(binding, "WebServiceName", webServiceName);
            // Order matters here: getVariantValue runs first, formatArray serializes its result,
            // and XmlEscape is applied last to the serialized text.
            h["WebServiceNameArray"] = Utils.XmlEscape(formatArray(getVariantValue(binding, "WebServiceNameArray", webServiceNameArray)));
            h["ButtonLabel"] = getVariantValue(binding, "ButtonLabel", buttonLabel);
            h["RunWhenButtonPressed"] = getVariantValue(binding, "RunWhenButtonPressed", runWhenButtonPressed ? "True" : "False");
            h["RunWhenFormLoads"] = getVariantValue(binding, "RunWhenFormLoads", runWhenFormLoads ? "True" : "False");
            h["RunWhenFieldChanges"] = getVariantValue(binding, "RunWhenFieldChanges", runWhenFieldChanges ? "True" : "False");
            h["AutoRunField"] = getVariantValue(binding, "AutoRunField", autoRunField);
            h["Ordinal"] = getVariantValue(binding, "Ordinal", ordinal);
            return Utils.ReplaceKeys(Resources.ctlSAPService, h);
        }

        /// <summary>
        /// Returns "" for an empty string. Otherwise it splits on commas without trimming, so "A,
        /// B" yields "A" and " B", and returns Utils.Serialize of the resulting ArrayList. A null
        /// argument throws at Length.
        /// </summary>
        private string formatArray(string commaDelimited)
        {
            if (commaDelimited.Length==0) {
                return "";
            }
            ArrayList l = new ArrayList();
            l.AddRange(commaDelimited.Split(new char[]{','}));
            return Utils.Serialize(typeof(ArrayList), l);
        }
    }
}

/*
 * Builds the form-completion-delegation control text from the ctlFormCompletionDelegation
 * resource. The UseAt flag and the XPathLocation string go through getVariantValue under the
 * binding, and the table then goes to Utils.ReplaceKeys.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_FormCompletionDelegation : FormCustomControl
    {
        public bool useat { get; set; }
        public string xpathlocation { get; set; }

        public override string ToString()
        {
            return "FormControl_FormCompletionDelegation: " +
                "binding(" + binding + ") " +
                "useat(" + useat + ") " +
                "xpathlocation(" + xpathlocation + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // useat is sent as "-1" when true and "0" when false.
            h["UseAt"] = getVariantValue(binding, "UseAt", useat == true ? "-1" : "0");
            h["XPathLocation"] = getVariantValue(binding, "XPathLocation", xpathlocation);
            return Utils.ReplaceKeys(Resources.ctlFormCompletionDelegation, h);
        }
    }
}

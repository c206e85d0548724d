/*
 * Builds the form-data-exchange control text. processCustomControl passes the push and pull
 * strings through getVariantValue under the binding, stores them under the Push and Pull keys, and
 * returns what Utils.ReplaceKeys makes of the ctlFormDataExchange resource with them.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_FormDataExchange : FormCustomControl
    {
        public string push { get; set; }
        public string pull { get; set; }

        public override string ToString()
        {
            return "FormControl_FormDataExchange: " +
                "binding(" + binding + ") " +
                "push(" + push + ") " +
                "pull(" + pull + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            h["Push"] = getVariantValue(binding, "Push", push);
            h["Pull"] = getVariantValue(binding, "Pull", pull);
            return Utils.ReplaceKeys(Resources.ctlFormDataExchange, h);
        }
    }
}

/*
 * Turns a Url custom control's link, text and result settings and its two window flags into an
 * output string by passing each through getVariantValue and handing the resulting Hashtable plus
 * the ctlUrl resource template to Utils.ReplaceKeys.
 */
using System.Collections;

namespace Talberen.Composer
{
    internal class FormControl_Url : FormCustomControl
    {
        public bool newwindow { get; set; }
        public bool showinline { get; set; }
        public string linkxpath { get; set; }
        public string textxpath { get; set; }
        public string resultxpath { get; set; }

        /// <summary>
        /// Booleans print here as True or False, unlike the "-1"/"0" form built in
        /// processCustomControl.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_Url: " +
                    "binding(" + binding + ") " +
                    "linkxpath(" + linkxpath + ") " +
                    "textxpath(" + textxpath + ") " +
                    "resultxpath(" + resultxpath + ") " +
                    "newwindow(" + newwindow + ") " +
                    "showinline(" + showinline + ")";
        }

        public override string processCustomControl()
        {
            Hashtable myHash = new Hashtable();
            // Booleans are encoded as "-1" for true and "0" for false before getVariantValue sees
            // them, so newwindow true yields "-1" as its fallback value.
            myHash["NewWindow"] = getVariantValue(binding, "NewWindow", newwindow ? "-1" : "0");
            myHash["ShowInline"] = getVariantValue(binding, "ShowInline", showinline ? "-1" : "0");
            myHash["Link"] = getVariantValue(binding, "Link", linkxpath);
            myHash["Text"] = getVariantValue(binding, "Text", textxpath);
            myHash["Result"] = getVariantValue(binding, "Result", resultxpath);

            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlUrl, myHash);
        }

    }
}

/*
 * Turns a comment control's settings into text from the ctlComment resource. processCustomControl
 * gathers three values into a Hashtable, each taken from getVariantValue with the binding, the key
 * and the property, and returns what Utils.ReplaceKeys makes of the resource with that table.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_Comment : FormCustomControl
    {
        public bool clearstart { get; set; }
        public bool clearend { get; set; }
        public string comment { get; set; }

        public override string ToString()
        {
            return "FormControl_Comment: " +
                "binding(" + binding + ") " +
                "comment(" + comment + ") " +
                "clearstart(" + clearstart + ") " +
                "clearend(" + clearend + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Both clear flags reach getVariantValue as text: "-1" for true and "0" for false.
            h["AutoClearAtBegin"] = getVariantValue(binding, "AutoClearAtBegin", clearstart == true ? "-1" : "0");
            h["AutoClearAtEnd"] = getVariantValue(binding, "AutoClearAtEnd", clearend == true ? "-1" : "0");
            h["CommentXPath"] = getVariantValue(binding, "CommentXPath", comment);
            return Utils.ReplaceKeys(Resources.ctlComment, h);
        }
    }
}

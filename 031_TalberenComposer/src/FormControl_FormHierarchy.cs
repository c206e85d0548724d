/*
 * Builds the form-hierarchy control text from the ctlFormHierarchy resource. Two strings and two
 * flags go through getVariantValue under the binding, and the table goes to Utils.ReplaceKeys.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_FormHierarchy : FormCustomControl
    {
        public string inheritancelabel { get; set; }
        public string formname { get; set; }
        public bool showparent { get; set; }
        public bool newwindow { get; set; }

        public override string ToString()
        {
            return "FormControl_FormHierarchy: " +
                "binding(" + binding + ") " +
                "inheritancelabel(" + inheritancelabel + ") " +
                "formname(" + formname + ") " +
                "showparent(" + showparent + ") " +
                "newwindow(" + newwindow + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // The binding key gets Utils.getXPathName of the binding rather than the raw binding.
            // The other keys still pass the raw binding to getVariantValue.
            h["binding"] = Utils.getXPathName(binding);
            h["InheritanceLabel"] = getVariantValue(binding, "InheritanceLabel", inheritancelabel);
            h["FormName"] = getVariantValue(binding, "FormName", formname);
            // Both flags are written as "-1" for true and "0" for false.
            h["ShowParent"] = getVariantValue(binding, "ShowParent", showparent == true ? "-1" : "0");
            h["NewWindow"] = getVariantValue(binding, "NewWindow", newwindow == true ? "-1" : "0");
            return Utils.ReplaceKeys(Resources.ctlFormHierarchy, h);
        }
    }
}

/*
 * Builds the user-map control text from the ctlSPUserMap resource. Four strings each go through
 * getVariantValue under the binding into a key ending in XPath, and Utils.ReplaceKeys combines
 * them with the resource.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_SPUserMap : FormCustomControl
    {
        public string loginname { get; set; }
        public string fullname { get; set; }
        public string email { get; set; }
        public string source { get; set; }

        public override string ToString()
        {
            return "FormControl_SPUserMap: " +
                "binding(" + binding + ") " +
                "loginname(" + loginname + ") " +
                "fullname(" + fullname + ") " +
                "email(" + email + ") " +
                "source(" + source + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Here the binding is only the first argument to getVariantValue; unlike History or
            // Query, no binding key is stored in the table.
            h["LoginNameXPath"] = getVariantValue(binding, "LoginNameXPath", loginname);
            h["FullNameXPath"] = getVariantValue(binding, "FullNameXPath", fullname);
            h["EmailXPath"] = getVariantValue(binding, "EmailXPath", email);
            h["SourceXPath"] = getVariantValue(binding, "SourceXPath", source);
            return Utils.ReplaceKeys(Resources.ctlSPUserMap, h);
        }
    }
}

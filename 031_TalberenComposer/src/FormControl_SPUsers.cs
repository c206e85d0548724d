/*
 * Turns an SPUsers custom control's six settings into an output string. processCustomControl runs
 * each setting through the inherited getVariantValue with the control's binding, collects the
 * results in a Hashtable, and fills the ctlSPUsers resource template through Utils.ReplaceKeys;
 * ToString only reports the raw properties.
 */
using System.Collections;

namespace Talberen.Composer
{
    internal class FormControl_SPUsers : FormCustomControl
    {
        public string site { get; set; }
        public string sitegroups { get; set; }
        public string loginname { get; set; }
        public string fullname { get; set; }
        public string email { get; set; }
        public string groupname { get; set; }

        /// <summary>
        /// Null properties print as empty parentheses, because string concatenation treats null as
        /// an empty string.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_SPUsers: " +
                    "binding(" + binding + ") " +
                    "site(" + site + ") " +
                    "sitegroups(" + sitegroups + ") " +
                    "loginname(" + loginname + ") " +
                    "fullname(" + fullname + ") " +
                    "email(" + email + ") " +
                    "groupname(" + groupname + ")";
        }

        /// <summary>
        /// Each literal key is used twice, as the Hashtable key and as getVariantValue's name
        /// argument, so renaming one changes both lookups.
        /// </summary>
        public override string processCustomControl()
        {
            Hashtable myHash = new Hashtable();
            myHash["Site"] = getVariantValue(binding, "Site", site);
            myHash["SiteGroups"] = getVariantValue(binding, "SiteGroups", sitegroups);
            myHash["LoginName"] = getVariantValue(binding, "LoginName", loginname);
            myHash["FullName"] = getVariantValue(binding, "FullName", fullname);
            myHash["Email"] = getVariantValue(binding, "Email", email);
            myHash["GroupName"] = getVariantValue(binding, "GroupName", groupname);

            // The template comes from the strongly-typed resource class, looked up in its current
            // Culture.
            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlSPUsers, myHash);
        }

    }
}

/*
 * Produces the current-user control's text from the ctlCurrentUser resource. The nine settings are
 * set as properties first. processCustomControl then maps each one to a placeholder key and passes
 * the binding, that key and the property to getVariantValue. The finished table goes to
 * Utils.ReplaceKeys. ToString lists the same settings on one line.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_CurrentUser : FormCustomControl
    {
        public bool autorefresh { get; set; }
        public string currentdate { get; set; }
        public string email { get; set; }
        public string fullname { get; set; }
        public string loginname { get; set; }
        public string taskdesc { get; set; }
        public string taskname { get; set; }
        public string userid { get; set; }
        public string username { get; set; }

        public override string ToString()
        {
            return "FormControl_CurrentUser: " +
                "binding(" + binding + ") " +
                "autorefresh(" + autorefresh + ") " +
                "currentdate(" + currentdate + ") " +
                "email(" + email + ") " +
                "fullname(" + fullname + ") " +
                "loginname(" + loginname + ") " +
                "taskdesc(" + taskdesc + ") " +
                "taskname(" + taskname + ") " +
                "userid(" + userid + ") " +
                "username(" + username + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            h["LoginName"] = getVariantValue(binding, "LoginName", loginname);
            // Key names differ from property names here: fullname supplies UserName and username
            // supplies UserNameOnly, so swapping them changes which value lands under which key.
            h["UserName"] = getVariantValue(binding, "UserName", fullname);
            h["UserNameOnly"] = getVariantValue(binding, "UserNameOnly", username);
            h["UserId"] = getVariantValue(binding, "UserId", userid);
            h["CurrentDate"] = getVariantValue(binding, "CurrentDate", currentdate);
            h["EMail"] = getVariantValue(binding, "EMail", email);
            h["TaskName"] = getVariantValue(binding, "TaskName", taskname);
            h["TaskDescription"] = getVariantValue(binding, "TaskDescription", taskdesc);
            // Autorefresh is the only flag in this control; true becomes "-1" and false becomes
            // "0" before getVariantValue sees it.
            h["Autorefresh"] = getVariantValue(binding, "Autorefresh", autorefresh == true ? "-1" : "0");
            return Utils.ReplaceKeys(Resources.ctlCurrentUser, h);
        }
    }
}

/*
 * Turns a workflow-participant control's fourteen settings into an output string. Each setting
 * goes through the inherited getVariantValue keyed by the control's binding, the three booleans
 * first encoded as "-1"/"0", and the raw binding is stored alongside. The resulting fifteen-entry
 * Hashtable and the ctlWorkflowParticipant resource template go to Utils.ReplaceKeys.
 */
using System.Collections;

namespace Talberen.Composer
{
    internal class FormControl_WorkflowParticipant : FormCustomControl
    {
        /// <summary>
        /// The string settings are passed on unchanged; only allownone, deferloading and
        /// commaseparated are converted before use.
        /// </summary>
        public string swimlane { get; set; }
        public string processdefinitionname { get; set; }
        public bool allownone { get; set; }
        public bool deferloading { get; set; }
        public string useat { get; set; }
        public string displaytype { get; set; }
        public string reassignswimlane { get; set; }
        public string swimlanebehavior { get; set; }
        public bool commaseparated { get; set; }
        public string xpathfield { get; set; }
        public string loginname { get; set; }
        public string fullname { get; set; }
        public string email { get; set; }
        public string pool { get; set; }

        /// <summary>
        /// Lists binding and every setting as name(value); booleans show as True/False and null
        /// strings as empty parentheses.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_WorkflowParticipant: " +
                    "binding(" + binding + ") " +
                    "swimlane(" + swimlane + ") " +
                    "processdefinitionname(" + processdefinitionname + ") " +
                    "allownone(" + allownone + ") " +
                    "deferloading(" + deferloading + ") " +
                    "useat(" + useat + ") " +
                    "displaytype(" + displaytype + ") " +
                    "reassignswimlane(" + reassignswimlane + ") " +
                    "swimlanebehavior(" + swimlanebehavior + ") " +
                    "commaseparated(" + commaseparated + ") " +
                    "xpathfield(" + xpathfield + ") " +
                    "loginname(" + loginname + ") " +
                    "fullname(" + fullname + ") " +
                    "email(" + email + ") " +
                    "pool(" + pool + ")";
        }

        /// <summary>
        /// Hashtable keys are matched by exact spelling, so each key here, including the mixed
        /// casing of "SwimLane" and "SwimlaneBehavior", must stay as written for both
        /// getVariantValue and the template fill.
        /// </summary>
        public override string processCustomControl()
        {
            Hashtable myHash = new Hashtable();
            // Binding is stored raw here, whereas the web-service lookup control first reduces it
            // with Utils.getXPathName.
            myHash["binding"] = binding;
            myHash["SwimLane"] = getVariantValue(binding, "SwimLane", swimlane);
            myHash["ProcessDefinitionName"] = getVariantValue(binding, "ProcessDefinitionName", processdefinitionname);
            // True becomes "-1" and false "0", so allownone false offers "0" as the fallback.
            myHash["AllowNone"] = getVariantValue(binding, "AllowNone", allownone ? "-1" : "0");
            myHash["DeferLoading"] = getVariantValue(binding, "DeferLoading", deferloading ? "-1" : "0");
            myHash["UseAt"] = getVariantValue(binding, "UseAt", useat);
            myHash["DisplayType"] = getVariantValue(binding, "DisplayType", displaytype);
            myHash["ReassignSwimLane"] = getVariantValue(binding, "ReassignSwimLane", reassignswimlane);
            myHash["SwimlaneBehavior"] = getVariantValue(binding, "SwimlaneBehavior", swimlanebehavior);
            myHash["CommaSeparated"] = getVariantValue(binding, "CommaSeparated", commaseparated ? "-1" : "0");
            myHash["XPathField"] = getVariantValue(binding, "XPathField", xpathfield);
            myHash["LoginName"] = getVariantValue(binding, "LoginName", loginname);
            myHash["FullName"] = getVariantValue(binding, "FullName", fullname);
            myHash["Email"] = getVariantValue(binding, "Email", email);
            myHash["Pool"] = getVariantValue(binding, "Pool", pool);

            // Returns the ReplaceKeys result for the ctlWorkflowParticipant template; no other
            // state is changed.
            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlWorkflowParticipant, myHash);
        }

    }
}

/*
 * Builds the process control text from the ctlProcess resource out of four include flags.
 */
using System.Collections;
using ComposerFormPackager.Properties;

namespace Talberen.Composer
{
    class FormControl_Process : FormCustomControl
    {
        public bool attachments { get; set; }
        public bool assignments { get; set; }
        public bool comments { get; set; }
        public bool workflow { get; set; }

        /// <summary>
        /// ToString omits binding because this control never uses it.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_Process: " +
                "attachments(" + attachments + ") " +
                "assignments(" + assignments + ") " +
                "comments(" + comments + ") " +
                "workflow(" + workflow + ")";
        }

        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();
            // Unlike the other controls, values go straight into the table as "-1" or "0" without
            // getVariantValue, so nothing here depends on the binding. Note that comments feeds
            // IncludeComment and workflow feeds IncludeProcesses.
            h["IncludeComment"] = comments == true ? "-1" : "0";
            h["IncludeAssignments"] = assignments == true ? "-1" : "0";
            h["IncludeProcesses"] = workflow == true ? "-1" : "0";
            h["IncludeAttachments"] = attachments == true ? "-1" : "0";
            return Utils.ReplaceKeys(Resources.ctlProcess, h);
        }

    }
}

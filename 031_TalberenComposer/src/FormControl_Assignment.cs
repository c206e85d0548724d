/*
 * Renders the assignment control. Each task, participant, disposition and date field is looked up
 * as a deployment variant under the control's binding, falls back to the json value, is
 * XML-escaped, and is then substituted into the ctlAssignment resource template.
 */
using System.Collections;
using System.Security;

namespace Talberen.Composer
{
    class FormControl_Assignment : FormCustomControl
    {
        /* json object */
        public string taskname { get; set; }
        /* json object */
        public string partcomment { get; set; }
        /* json object */
        public string partemail { get; set; }
        /* json object */
        public string partname { get; set; }
        /* json object */
        public string disposition { get; set; }
        /* json object */
        public string completiondate { get; set; }
        /* json object */
        public string duedate { get; set; }
        /* json object */
        public string processduedate{ get; set; }

        /// <summary>
        /// Lists the binding and every json field for tracing.
        /// </summary>
        public override string ToString()
        {
            return "FormControl_Assignment: " +
                    "binding(" + binding + ") taskname(" + taskname + ") " +
                    "partcomment(" + partcomment + ") partemail(" + partemail + ") " +
                    "partname(" + partname + ") disposition(" + disposition + ") " +
                    "completiondate(" + completiondate + ") duedate(" + duedate + ") "+
                    "processduedate(" + processduedate + ")";
        }

        /// <summary>
        /// Each entry of the table names a template variable. Utils.ReplaceKeys fills those
        /// variables in the ctlAssignment resource.
        /// </summary>
        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();

            // With binding "b", a deployment variant under "b>TaskName" replaces taskname. A null
            // json value with no variant stays null after escaping.
            h["TaskName"] = getVariantValue(binding, "TaskName", taskname);
            h["ActorName"] = getVariantValue(binding, "ActorName", partname);
            h["ActorEmail"] = getVariantValue(binding,"ActorEmail",partemail);
            h["ActorComment"] = getVariantValue(binding, "ActorComment", partcomment);
            h["Disposition"] = getVariantValue(binding, "Disposition", disposition);
            h["DueDate"] = getVariantValue(binding, "DueDate", duedate);
            h["CompletionDate"] = getVariantValue(binding, "CompletionDate", completiondate);
            h["ProcessDueDate"] = getVariantValue(binding, "ProcessDueDate", processduedate);

            // replace variables within the composer control file
            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlAssignment,h);   
        }  
    }
}

using System;
using System.Collections;
using System.Security;

namespace Talberen.Composer
{
    /// <summary>
    /// An attachment control. Each flag is written as "-1" when true and "0" when false, and a
    /// deployment variant for its binding can override it.
    /// </summary>
    class FormControl_Attachment : FormCustomControl
    {
        /* json object */
        public bool allowdelete { get; set; }
        /* json object */
        public bool allowreplace { get; set; }
        /* json object */
        public bool allowupdate { get; set; }
        /* json object */
        public bool hideexisting { get; set; }
        /* json object */
        public bool includeinline { get; set; }
        /* json object */
        public bool requirereview { get; set; }
        /* json object */
        public string maximum { get; set; }
        /* json object */
        public string minimum { get; set; }
        /* json object */
        public string message { get; set; }
        /* json object */
        public string inlinewidth { get; set; }
        /* json object */
        public string inlineheight { get; set; }
        /* json object */
        public string target { get; set; }


        public override string ToString()
        {
            return "FormControl_Attachment: " +
            "allowdelete(" + allowdelete + ") allowreplace(" + allowreplace + ") " +
            "allowupdate(" + allowupdate + ") hideexisting(" + hideexisting + ") " +
            "includeinline(" + includeinline + ") requirereview(" + requirereview + ") " +
            "maximum(" + maximum + ") minimum(" + minimum + ") " +
            "message(" + message + ") target(" + target + ") " +
            "inlinewidth(" + inlinewidth + ") inlineheight(" + inlineheight + ") "+
            "binding(" + fixBinding(binding) + ")";
        }

        /*
        * When we get deployment variants for an attachment control, the keys would be "<binding>Control_Attachment_1>AllowUpload" 
        * etc. where Control_Attachment_1 will be from the portion of the string after the last "/" prior to that last "/".
        * 
        * e.g .. "formInstance.Requests.Control_Attachment_1>AllowUpload" So, we will use "AllowUpload" as the parameter name for
        * the DeploymentVariant object
        *       
        */
        public override string processCustomControl()
        {
            Hashtable h = new Hashtable();

            // The AllowUpload value comes from allowupdate. The variant lookup uses the full
            // binding, but the template gets the shortened one below.
            h["AllowUpload"] = getVariantValue(binding,"AllowUpload",allowupdate?"-1":"0");
            h["AllowReplacement"] = getVariantValue(binding, "AllowReplacement", allowreplace?"-1":"0");
            h["AllowDeletion"] = getVariantValue(binding, "AllowDeletion", allowdelete?"-1":"0");
            h["HideExisting"] = getVariantValue(binding, "HideExisting", hideexisting?"-1":"0");
            h["RequireReview"] = getVariantValue(binding, "RequireReview", requirereview?"-1":"0");
            h["IncludeInline"] = getVariantValue(binding, "IncludeInline", includeinline?"-1":"0");

            h["Minimum"] = getVariantValue(binding, "Minimum", minimum);
            h["Maximum"] = getVariantValue(binding, "Maximum", maximum);
            h["Message"] = getVariantValue(binding, "Message", message);
            h["Target"] = getVariantValue(binding, "Target", target);
            h["InlineWidth"] = getVariantValue(binding, "InlineWidth", inlinewidth);
            h["InlineHeight"] = getVariantValue(binding, "InlineHeight", inlineheight);

            // This value is not escaped, unlike the other fields.
            h["binding"] = fixBinding(binding);
            
            // replace variables within the composer control file
            return Utils.ReplaceKeys(ComposerFormPackager.Properties.Resources.ctlAttachment, h);   
        }

        /// <summary>
        /// Keeps only what follows the last "/", so "a/b/Control_Attachment_1" gives
        /// "Control_Attachment_1". A binding with no "/" is returned unchanged, and a null binding
        /// throws.
        /// </summary>
        private string fixBinding(string binding)
        {
            if(!binding.Contains("/"))
            {
                return binding;
            }
            return binding.Substring(binding.LastIndexOf("/")+1);
        }
    }
}

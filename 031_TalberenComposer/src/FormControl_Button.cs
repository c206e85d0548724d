/*
 * Button control with submit settings that renders no markup of its own.
 */
namespace Talberen.Composer
{
    class FormControl_Button : FormCustomControl
    {
        /* json object */
        public string submittype { get; set; }
        /* json object */
        public string setactions { get; set; }
        
        public override string ToString()
        {
            return "FormControl_Button: " +
            "label(" + label + ") binding(" + binding + ") "+
            "submittype(" + submittype + ") setactions(" + setactions + ")";
        }
  
        /// <summary>
        /// Returns an empty string, so a button adds nothing to the packaged output.
        /// </summary>
        public override string processCustomControl()
        {
            return "";   
        }        
    }
}

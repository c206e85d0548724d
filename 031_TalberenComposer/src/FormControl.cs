using System.Collections.Generic;

namespace Talberen.Composer
{
    /// <summary>
    /// A form element with a label, type and image, as read from the form JSON.
    /// </summary>
    class FormControl : FormElement
    {
        /* json object */
        public string label { get; set; }
        /* json object */
        public string labelId { get; set; }
        /* json object */
        public string type { get; set; }
        /* json object */
        public int controlNumber { get; set; }
        /* json object */
        public string img_src { get; set; }
        /* json object */
        public IList<FormComponent> Component { get; set; }

    }
}

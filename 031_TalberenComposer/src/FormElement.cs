namespace Talberen.Composer
{
    /// <summary>
    /// Base for form items read from JSON. The lowercase names match the JSON keys.
    /// </summary>
    public class FormElement
    {   
        /* json object */
        public string id { get; set; }
        /* json object */
        public string name { get; set; }
        /* json object */
        public string elementType { get; set; }
        /* json object */
        public int viewNumber { get; set; }
        /* json object */
        public int groupNumber { get; set; }

        public FormElement()
        {
        }
    }
}

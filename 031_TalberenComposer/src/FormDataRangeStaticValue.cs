/*
 * One allowed entry of a FormDataRange; its sole constructor gives label and value the same
 * string.
 */
namespace Talberen.Composer
{
    public class FormDataRangeStaticValue
    {
        public FormDataRangeStaticValue(string value)
        {
            this.label = value;
            this.value = value;
        }

        public string label { get; set; }
        public string value { get; set; }
    }
}

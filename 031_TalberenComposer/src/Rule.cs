/*
 * A labeled rule with a type and a code string, as held by FormComponent.
 */
namespace Talberen.Composer
{
    public class Rule
    {
        public string label { get; set; }
        public string type { get; set; }
        public string code { get; set; }
    }
}

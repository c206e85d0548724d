/*
 * Pairs a name with a template string, a last value and a modified flag.
 */
namespace Talberen.Composer
{
    internal class NameTemplate
    {
        public string name { get; set; }
        public string template { get; set; }
        public string lastValue { get; set; }
        public bool modified { get; set; }
    }
}

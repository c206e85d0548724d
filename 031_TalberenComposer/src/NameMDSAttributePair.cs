/*
 * Pairs a name string with an MdsAttribute string as two public, mutable fields.
 */
using Newtonsoft.Json;
using Talberen.Solution;

namespace Talberen.Composer
{
    internal class NameMDSAttributePair
    {
        public string Name;
        public string MdsAttribute;
    }
}

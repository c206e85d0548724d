/*
 * Describes a value range by a type string and a list of static label/value entries.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormDataRange
    {
        public string type { get; set; }
        public List<FormDataRangeStaticValue> rangeValues { get; set; }
    }
}

/*
 * A FormElement that nests further FormElements, with its own group binding and repeating flag.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    internal class FormGroup : FormElement
    {
        public bool repeating { get; set; }
        public string grpbinding { get; set; }
        public IList<FormElement> Elements { get; set; }
    }
}

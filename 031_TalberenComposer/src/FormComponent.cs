/*
 * Describes a form component by id, type and number, with its attached Rule list.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormComponent
    {
        public string id { get; set; }
        public string type { get; set; }
        public int componentNumber { get; set; }
        public IList<Rule> rules { get; set; }
    }

}

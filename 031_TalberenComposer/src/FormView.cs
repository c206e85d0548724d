/*
 * One view of a form, identified by name, label, id, viewNumber and uniqNumber, holding its
 * FormElement list and the counter nextGroupNumber.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormView
    {
        public string name { get; set; }
        public string label { get; set; }
        public string id { get; set; }
        public int viewNumber { get; set; }
        public int nextGroupNumber { get; set; }
        public string uniqNumber { get; set; }
        public IList<FormElement> Elements { get; set; }
    }
}

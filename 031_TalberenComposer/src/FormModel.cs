/*
 * Root of a composed form: its views, data schemas, images and the counter nextViewNumber.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormModel
    {
        public int nextViewNumber { get; set; }
        public IList<FormView> View { get; set; }
        public IList<FormSchema> Schema { get; set; }
        public ComposerImages images { get; set; }
    }
}

/*
 * Wraps a top-level list of FormDataSchema nodes for one form.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormSchema
    {
        public IList<FormDataSchema> Form_Data { get; set; }
    }
}

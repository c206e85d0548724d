/*
 * Defines a node of a recursive data-schema tree: Form_Data holds child nodes of the same type,
 * isLeaf and isRepeating mark the node's shape, and required, pattern and range carry constraints
 * on its value.
 */
using System.Collections.Generic;

namespace Talberen.Composer
{
    public class FormDataSchema
    {
        public string id { get; set; }
        public string binding { get; set; }
        public string type { get; set; }
        public string datatype { get; set; }
        public string value { get; set; }
        public string nodeName { get; set; }
        public string SPFieldName { get; set; }
        public string SPFieldFunction { get; set; }
        public bool isLeaf { get; set; }
        public bool isRepeating { get; set; }
        public bool required { get; set; }
        public string pattern { get; set; }
        public FormDataRange range { get; set; }
        /// <summary>
        /// Child nodes nest through this list to any depth; it is null until assigned.
        /// </summary>
        public IList<FormDataSchema> Form_Data { get; set; }
    }
}

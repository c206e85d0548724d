/*
 * Plain data shapes: an Operation has a name, title, group and a list of Parameter entries. Each
 * Parameter carries a type, name, label, example, width and a Required value stored as a string.
 */
using System.Collections.Generic;

namespace WFAdminWeb.Models
{
    public class Operation
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
    public class Parameter
    {
        public string Type { get; set; }
        public string Name { get; set; }
        public string Label  { get; set; }
        public string Example { get; set; }
        public string Width { get; set; }
        public string Required { get; set; }
    }
}

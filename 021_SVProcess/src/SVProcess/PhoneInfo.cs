using System;
using System.Collections.Generic;

namespace SVProcess
{
    /// <summary>
    /// A released workflow as the mobile metadata methods list it (GetWorkflowXML); serialized
    /// property by property.
    /// </summary>
    public class WorkFlowInfo
    {
        public long workflowId { get; set; }
        public String Name { get; set; }
        public String ListName { get; set; }
        public String Description { get; set; }
    }

    /// <summary>
    /// A running process and the caller's open assignment in it, with the form and the fields of
    /// the assignment's view.
    /// </summary>
    public class ProcessInfo
    {
        public String ProcessID { get; set; }
        public String AssignmentID { get; set; }
        public String AssignmentType { get; set; }
        public String AssignmentName { get; set; }
        public String FormXml { get; set; }
        public String DataXml { get; set; }
        public List<FieldInfo> Fields { get; set; }
    }

    /// <summary>
    /// A form field bound in an InfoPath view: its name, binding, flags and the choices it offers.
    /// </summary>
    public class FieldInfo
    {
        public String FieldName { get; set; }
        public String XPathNotation { get; set; }
        public bool ReadOnly { get; set; }
        public bool Required { get; set; }
        public List<String> PossibleValues { get; set; }
    }

    /// <summary>
    /// A field as it is sent to the phone: name, type (Text or MultiSelect), value and choices.
    /// </summary>
    public class PhoneFieldInfo
    {
        public String FieldName { get; set; }
        public String FieldType { get; set; }
        public String FieldValue { get; set; }
        public List<String> PossibleValues { get; set; }
    }
}

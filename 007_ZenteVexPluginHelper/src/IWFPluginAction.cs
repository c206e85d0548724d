/*
 * Defines the members a workflow plugin action exposes: read-write context properties, including
 * two DataTable histories, and two OnWorkFlowEvent overloads that each return a bool.
 */
using System.Data;

namespace ZenteVex.PluginHelper
{
    public interface IWFPluginAction
    {
        string relativeURL { get; set; }
        string webId { get; set; }
        string listName { get; set; }
        string listId { get; set; }
        int itemId { get; set; }
        string hostName { get; set; }
        long processId { get; set; }
        long assignmentId { get; set; }
        string arguments { get; set; }    
        DataTable assignmentHistory { get; set; }
        DataTable processHistory { get; set; }
        int internalTag { get; set; }
        string FormXml { get; set; }
        bool OnWorkFlowEvent();
        /// <summary>
        /// Unlike the parameterless overload, this one receives XML directly; nothing in the
        /// interface links that argument to FormXml.
        /// </summary>
        bool OnWorkFlowEvent(string theXml);
    }
}

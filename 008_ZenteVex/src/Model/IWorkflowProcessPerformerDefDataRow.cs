/*
 * Read-only row naming one performer definition of a process. ProcessId here is a long, unlike the
 * string ProcessId on IWorkflowProcessDataRow.
 */
namespace ZenteVex.Model
{
    using System;
    
    
    public interface IWorkflowProcessPerformerDefDataRow
    {
        long ProcessId { get; }
        string PerformerDefName { get; }
        System.DateTime CreationDate { get; }
        string ProcessName { get; }
        bool IsValidItem { get; }
    }
}

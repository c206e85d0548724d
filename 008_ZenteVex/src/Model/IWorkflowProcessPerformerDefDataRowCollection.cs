/*
 * Counted, indexed list of performer-definition rows, also exposed as a plain IList through
 * GetList.
 */
namespace ZenteVex.Model
{
    using System.Collections;
    
    
    public interface IWorkflowProcessPerformerDefDataRowCollection
    {
        int Count { get; }
        IWorkflowProcessPerformerDefDataRow this[int index] { get; }
        IList GetList();
    }
}

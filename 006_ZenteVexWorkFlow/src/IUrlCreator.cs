/*
 * Builds two URLs from a context and an assignment: one for the item, one for completing the
 * assignment.
 */
namespace ZenteVex.WorkFlow {
    
    public interface IUrlCreator {
        
        string GetItemUrl(WFContext theContext, WFAssignment theAssignment);

        string GetAssignmentCompletionUrl(WFContext theContext, WFAssignment theAssignment);
    }
}

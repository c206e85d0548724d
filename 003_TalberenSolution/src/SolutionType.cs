/*
 * Kind of solution held by ISolutionModel.SolutionType: none, forms, or documents.
 */
namespace Talberen.Solution
{
    public enum SolutionType
    {
        None,
        Forms,
        Documents
    }
}

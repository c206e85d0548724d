/*
 * Handler signature for SolutionFilesUpdated, with flags for refreshing the workflow and the site.
 */
namespace Talberen.Solution
{
    public delegate void delegateRefreshSolution(bool blnRefreshWorkflow, bool blnRefreshSite);
}

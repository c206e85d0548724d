namespace Talberen.Composer
{
    /// <summary>
    /// A workflow graph of the solution, handed to SolutionDeployer.DeploySolution; svadm hands none.
    /// </summary>
    public class WfGraphData
    {
    }
}

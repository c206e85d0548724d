/*
 * Internal contract for collecting a solution's deployment variants into a caller-supplied list.
 */
namespace Talberen.Solution
{
    using System.Collections;

    internal interface IDeploymentVariantScanner
    {
        void Scan(SolutionModel theSolutionModel, ArrayList theVariantContainer);
    }
}

/*
 * Adds the write side to a deployment variant: SetValue stores a chosen value into a solution
 * file, with isTemp choosing the temporary copy or the main one. The form, participant, swimlane
 * and web service executors forward the two-argument form with isTemp true.
 */
namespace Talberen.Solution
{
    public abstract class DeploymentVariantExecutor : DeploymentVariant
    {
        public DeploymentVariantExecutor()
        {
        }

        public DeploymentVariantExecutor(string theSummary,
                                         string theDetail,
                                         string theDefaultValue,
                                         string theSource) : base(theSummary, theDetail, theDefaultValue, theSource)
        {
        }

        internal abstract void SetValue(SolutionModel theSolutionModel, string theValue);
        internal abstract void SetValue(SolutionModel theSolutionModel, string theValue, bool isTemp);
    }
}

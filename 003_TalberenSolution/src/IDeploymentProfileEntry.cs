/*
 * Gives one variant's value within a profile and its current, deleted or new state.
 */
namespace Talberen.Solution
{
    public interface IDeploymentProfileEntry
    {
        DeploymentProfileEntryDisposition GetDisposition();
        string GetValue();
    }
}

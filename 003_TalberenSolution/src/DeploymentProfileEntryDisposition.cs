/*
 * Marks a deployment profile entry as current, deleted, or newly added.
 */
namespace Talberen.Solution
{
    public enum DeploymentProfileEntryDisposition
    {
        Current,
        Deleted,
        New
    }
}

namespace Talberen.Solution
{
    /// <summary>
    /// Describes which part of the solution is the source of the deployment variant.
    /// </summary>
    public enum DeploymentVariantSource
    {
        /// <summary>
        /// Tells which part of the solution a variant was scanned from.
        /// </summary>
        Form,
        Data,
        Query,
        Transaction,
        Workflow,
        Swimlane,

    }
}

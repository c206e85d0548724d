namespace Talberen.Solution
{
    /// <summary>
    /// Represents a deployment variant, i.e. a variable whose value depends on 
    /// the selected deployment profile.
    /// </summary>
    public interface IDeploymentVariant : IGuidIdentifiable
    {
        /// <summary>
        /// Members use Get methods rather than properties, so implementors can compute each value
        /// on demand.
        /// </summary>
        string GetSignature();
        string GetSummary();
        string GetDetail();
        string GetDefaultValue();
        DeploymentVariantSource GetSource();
    }
}

namespace Talberen.Central.Client.Common
{
    /// <summary>
    /// Represents a IClientFeature
    /// </summary>
    public interface IClientFeature
    {
        /// <summary>
        /// Gets Client feature master identifier
        /// </summary>
        int ClientFeatureMasterId { get; set; }

        /// <summary>
        /// Gets Category
        /// </summary>
        string Category { get; set; }

        /// <summary>
        /// Gets Default value 
        /// </summary>
        string DefaultValue { get; set; }

        /// <summary>
        /// Gets  a value indicating whether the feature is controlled by the server
        /// </summary>
        bool ControlledByServer { get; set; }

        /// <summary>
        ///  Gets the Server controlled features key
        /// </summary>
        string FeatureKey { get; set; }
    }
}

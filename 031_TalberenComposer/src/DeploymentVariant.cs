/*
 * Stores one deployment variant, the value type of DeploymentProfile.DeploymentVariants, and
 * resolves its effective value from Value or DefaultValue.
 */
namespace Talberen.Composer
{
    // Contains Variant specific parameters
    public class DeploymentVariant
    {
        public string Signature { get; set; }
        public string Type { get; set; }
        public string Label { get; set; }
        public string Source { get; set; }
        public string DefaultValue { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Value wins when it has at least one character: Value "x" returns "x", while null or ""
        /// returns DefaultValue, which may itself be null.
        /// </summary>
        public string GetValue()
        {
            if (Value != null && Value.Length > 0)
            {
                return Value;
            }
            
            return DefaultValue;
        }
    }
}

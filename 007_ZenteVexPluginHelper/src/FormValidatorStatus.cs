/*
 * Severity levels, stored as a short, for a form validation result.
 */
namespace ZenteVex.PluginHelper
{
    public enum FormValidatorStatus : short { OK, Warn, Error };
}

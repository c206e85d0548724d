/*
 * Contract for checking a form's XML and returning a validation result.
 */
namespace ZenteVex.PluginHelper
{
    public interface IFormValidator
    {
        FormValidatorResult ValidateForm(string theXml);
    }
}

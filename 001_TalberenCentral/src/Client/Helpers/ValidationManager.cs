using System.ComponentModel.DataAnnotations;

namespace Talberen.Central.Client.Helpers
{
    /// <summary>
    /// Checks an object against its data annotations ([Required] and the like) before it is used,
    /// throwing a ValidationException whose message is the failing attribute's ErrorMessage.
    /// </summary>
    internal static class ValidationManager
    {
        internal static void Validate(object instance)
        {
            Validator.ValidateObject(instance, new ValidationContext(instance, null, null), true);
        }
    }
}

/*
 * Explicit values 0 to 2 select no publishing, publishing all, or publishing only new.
 */
namespace Talberen.Solution
{
    public enum NameTemplateOverwriteBehavior
    {
        None = 0,
        PublishAll = 1,
        PublishOnlyNew = 2
    }
}

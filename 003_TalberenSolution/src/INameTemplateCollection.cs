/*
 * Indexed collection of name templates that can be added as ready objects or built from a name,
 * template and seed, found by GUID or by name, and counted.
 */
namespace Talberen.Solution
{
    using System;

    public interface INameTemplateCollection
    {
        INameTemplate this[int i] { get; }

        void AddNameTemplate(INameTemplate NameTemplate);
        INameTemplate AddNameTemplate(string Name, string Template, string SeedValue);
        bool RemoveNameTemplate(string Name);
        INameTemplate GetNameTemplateByGuid(Guid guid);
        INameTemplate GetNameTemplateByName(string Name);
        int GetNameTemplateCount();
    }
}

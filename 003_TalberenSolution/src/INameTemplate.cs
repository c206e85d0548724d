/*
 * A GUID-identified, editable record holding a name, its template, and a seed value.
 */
namespace Talberen.Solution
{
    public interface INameTemplate : IGuidIdentifiable
    {
        string Name{set;get;}
        string Template{set;get;}
        string SeedValue{set;get;}
    }
}

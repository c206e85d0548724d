/*
 * A named, GUID-identified form view with a default layout and a list of layouts.
 */
namespace Talberen.Solution
{
    public interface IFormViewModel : IGuidIdentifiable
    {
        string GetName();
        IFormViewLayoutModel GetDefaultLayout();
        IFormViewLayoutModel[] GetLayouts();
    }
}

/*
 * A GUID-identified layout of a form view that exposes its InfoPathName.
 */
namespace Talberen.Solution
{
    public interface IFormViewLayoutModel : IGuidIdentifiable
    {
        string InfoPathName { get; }
    }
}

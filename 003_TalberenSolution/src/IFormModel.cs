/*
 * Gives access to a form's views by GUID or by name, as the default view, or all together.
 */
namespace Talberen.Solution
{
    using System;

    public interface IFormModel
    {
        IFormViewModel GetFormViewById(Guid theFormViewId);
        IFormViewModel GetFormViewByName(string theName);
        IFormViewModel GetDefaultFormView();
        IFormViewModel[] GetViews();
    }
}

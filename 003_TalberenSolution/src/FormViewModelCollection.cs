using System;
using System.Collections;
using System.Xml.Serialization;

namespace Talberen.Solution
{
	/// <summary>
	/// Arbitrary collection of form view models
	/// </summary>
	[XmlInclude(typeof(FormViewModel))]
	public class FormViewModelCollection
	{
		ArrayList formViewModels = new ArrayList();
		/// <summary>
		/// Id index kept alongside the list; it is not serialized and is rebuilt in
		/// DeserializationSetup.
		/// </summary>
		Hashtable idsToModels = new Hashtable();

		/// <summary>
		/// Default ctor
		/// </summary>
		public FormViewModelCollection()
		{
		}

		/// <summary>
		/// Performs data structure set up post deserialization
		/// </summary>
		internal void DeserializationSetup()
		{
			foreach (FormViewModel fvm in formViewModels)
			{
				// Ids index rebuilt from the list; duplicate ids keep the last model.
				idsToModels[fvm.Id] = fvm;
				fvm.DeserializationSetup();
			}
		}


		/// <summary>
		/// Gets the form view given a name
		/// </summary>
		/// <param name="theName">Name of the form view (e.g. 'Main')</param>
		/// <returns>The form view that matches the name</returns>
		internal FormViewModel GetFormViewByName(string theName)
		{
			FormViewModel retVal = null;
			foreach (FormViewModel fvm in formViewModels)
			{
				// Name comparison is case-sensitive; a null Name throws.
				if (fvm.Name.Equals(theName))
				{
					retVal = fvm;
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Add a form view to the collection
		/// </summary>
		/// <param name="theModel">Form view to be added</param>
		internal void Add(FormViewModel theModel)
		{
			formViewModels.Add(theModel);
			idsToModels[theModel.Id] = theModel;
		}

		/// <summary>
		/// Delete a form view from the collection
		/// </summary>
		/// <param name="theId">Id of the form view to delete</param>
		internal void Delete(Guid theId)
		{
			// Deleting an unknown id is a no-op, since Remove(null) finds nothing.
			FormViewModel fvm = (FormViewModel) idsToModels[theId];
			formViewModels.Remove(fvm);
			idsToModels.Remove(theId);
		}

		/// <summary>
		/// Get the form view containing a layout for a given id
		/// </summary>
		/// <param name="theFormViewLayoutId">Id of the layout</param>
		/// <returns>Form view containing the layout</returns>
		internal FormViewModel GetFormViewModelByLayoutId(Guid theFormViewLayoutId)
		{
			FormViewModel retVal = null;
			FormViewLayoutModel layout;
			foreach (FormViewModel fvm in formViewModels)
			{
			    layout = (FormViewLayoutModel) fvm.GetFormViewLayoutById(theFormViewLayoutId);
				if (layout != null)
				{
					retVal = fvm;
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Gets the layout for a given id
		/// </summary>
		/// <param name="theId">Id of the layout</param>
		/// <returns>Layout for the given id</returns>
		internal FormViewLayoutModel GetFormViewLayoutById(Guid theId)
		{
			FormViewLayoutModel retVal = null;
			foreach (FormViewModel fvm in formViewModels)
			{
				retVal = (FormViewLayoutModel) fvm.GetFormViewLayoutById(theId);
				if (retVal != null)
				{
					break;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Gets an array of form views
		/// </summary>
		/// <returns>Array of form views in the collection</returns>
		internal FormViewModel[] ToArray()
		{
			return (FormViewModel[]) formViewModels.ToArray(typeof(FormViewModel));
		}

		/// <summary>
		/// Gets a form view model given an index
		/// </summary>
		/// <param name="theIndex">Index of the form view</param>
		internal FormViewModel this[int theIndex]
		{
			get
			{
				return (FormViewModel) formViewModels[theIndex];
			}
		}

		/// <summary>
		/// Gets a form view model given an id
		/// </summary>
		/// <param name="theId">Id of the form view</param>
		internal FormViewModel this[Guid theId]
		{
			get
			{
				return (FormViewModel) idsToModels[theId];
			}
		}

		/// <summary>
		/// Gets the count of form view models in the collection
		/// </summary>
		internal int Count
		{
			get
			{
				return formViewModels.Count;
			}
		}

		/// <summary>
		/// Gets and sets the form view models
		/// </summary>
		public ArrayList FormViewModels
		{
			get
			{
				return formViewModels;
			}
			set
			{
				// Replacing the list does not update idsToModels; call DeserializationSetup
				// afterwards.
				formViewModels = value;
			}
		}
	}
}

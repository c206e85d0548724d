using System;
using System.Xml.Serialization;

namespace Talberen.Solution
{
	/// <summary>
	/// Form view model
	/// </summary>
	/// <remarks>A form can have multiple MainPanes (i.e. Views).  These MainPanes may or
	/// may not have multiple layouts.</remarks>
	public class FormViewModel : GuidIdentifiableCommon, IFormViewModel
	{
		string name;
		/// <summary>
		/// Guid.Empty means no default; the first layout added becomes the default.
		/// </summary>
		Guid defaultFormViewLayoutId;
		FormViewLayoutModelCollection layouts = new FormViewLayoutModelCollection();

		/// <summary>
		/// Default ctor
		/// </summary>
		public FormViewModel()
		{
		}

		/// <summary>
		/// Convenience ctor for setting the name
		/// </summary>
		/// <param name="theName">Name of the form view</param>
		public FormViewModel(string theName) : this()
		{
			name = theName;
		}

		/// <summary>
		/// Run after XML deserialization to rebuild lookups the serializer does not fill.
		/// </summary>
		internal void DeserializationSetup()
		{
			layouts.DeserializationSetup();
		}

		/// <summary>
		/// Name of the form view
		/// </summary>
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		/// <summary>
		/// Layouts in the form view mainpane
		/// </summary>
		public FormViewLayoutModelCollection Layouts
		{
			get
			{
				return layouts;
			}
			set
			{
				layouts = value;
			}
		}

		/// <summary>
		/// Id of the default form view layout
		/// </summary>
		public Guid DefaultFormViewLayoutId
		{
			get
			{
				return defaultFormViewLayoutId;
			}
			set
			{
				defaultFormViewLayoutId = value;
			}
		}

		/// <summary>
		/// Gets the form view name
		/// </summary>
		/// <returns>Form view name</returns>
		public string GetName()
		{
			return name;
		}


		/// <summary>
		/// Gets an array of form view layouts
		/// </summary>
		/// <returns>Array of form view layouts</returns>
		public IFormViewLayoutModel[] GetLayouts()
		{
			return layouts.ToArray();
		}


		/// <summary>
		/// Adds a new layout to the collection of layouts
		/// </summary>
		/// <param name="theIndexers">Indexers for the new layout</param>
		/// <param name="theModel">The layout to add</param>
		internal void AddLayout(FormViewIndexerValueCollection theIndexers, FormViewLayoutModel theModel)
		{
			// Only the first layout added becomes the default; later additions leave it unchanged.
			if (defaultFormViewLayoutId == Guid.Empty)
			{
				defaultFormViewLayoutId = theModel.Id;
			}
			layouts.AddLayout(theIndexers, theModel);
		}

		/// <summary>
		/// Gets the default form view layout
		/// </summary>
		/// <returns>Form view layout that is the default.  NULL is returned if there is no
		/// default form view layout for this form view</returns>
		public IFormViewLayoutModel GetDefaultLayout()
		{
			IFormViewLayoutModel theLayout = null;
			// Returns null when no layout was ever added or the id no longer resolves.
			if (defaultFormViewLayoutId != Guid.Empty)
			{
				theLayout = layouts.GetFormViewLayoutById(defaultFormViewLayoutId);
			}
			return theLayout;
		}

		/// <summary>
		/// Gets a form view layout given a signature
		/// </summary>
		/// <param name="theSignature">Signature</param>
		/// <returns>Layout that matches the signature</returns>
		internal IFormViewLayoutModel GetFormViewLayoutBySignature(string theSignature)
		{
			IFormViewLayoutModel retVal = layouts.GetFormViewLayoutBySignature(theSignature);
			return retVal;
		}

		/// <summary>
		/// Gets a form view layout given an id
		/// </summary>
		/// <param name="theId">ID</param>
		/// <returns>Layout that matches the id</returns>
		internal IFormViewLayoutModel GetFormViewLayoutById(Guid theId)
		{
			IFormViewLayoutModel retVal = layouts.GetFormViewLayoutById(theId);
			return retVal;
		}

		/// <summary>
		/// Deletes a layout given an id
		/// </summary>
		/// <param name="theId">Id of the layout</param>
		internal void DeleteFormViewLayout(Guid theId)
		{
			// The default id is not cleared here, so deleting the default layout makes
			// GetDefaultLayout return null.
			layouts.DeleteLayout(theId);
		}
	}
}

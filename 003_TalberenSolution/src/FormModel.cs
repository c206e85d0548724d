using System;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

namespace Talberen.Solution
{
    /// <summary>
    /// The model representing form
    /// </summary>
    [XmlInclude(typeof(FormViewIndexerValue))]
    [XmlInclude(typeof(FormViewIndexer))]
    public class FormModel : IFormModel
    {
        /// <summary>
        /// Left null by the parameterless constructor until deserialization or the setter assigns
        /// it.
        /// </summary>
        FormViewIndexerCollection formViewIndexers;
        FormViewModelCollection formViews = new FormViewModelCollection();
        Guid defaultFormViewId;

        //used by serialization only
        /// <summary>
        /// Creates an instance of Form Model class.
        /// </summary>
        public FormModel()
        {
        }

        /// <summary>
        /// Creates an instance of Form Model class.
        /// </summary>
        /// <param name="theFormDefinitionDirectory">Directory path of form defintion.</param>
        public FormModel(String theFormDefinitionDirectory)
        {
            // The first view created becomes the default, as CreateFormView records the first id
            // while it is still empty. The directory argument is not used here.
            FormViewModel formView = this.CreateFormView(Properties.Resources.InitialViewName);
            FormViewIndexerValueCollection indexersValueCollection = this.GetInitialIndexers();
            FormViewLayoutModel formViewLayout = new FormViewLayoutModel("view1.xsl");
            formView.AddLayout(indexersValueCollection, formViewLayout);

            this.formViewIndexers = new FormViewIndexerCollection();
            this.formViewIndexers.Add(SolutionConstants.FORM_VIEW_INDEXER_LOCALE);
            this.formViewIndexers.Add(SolutionConstants.FORM_VIEW_INDEXER_FORM_FACTOR);
        }


        internal void DeserializationSetup()
        {
            // Must run after XML deserialization so the view collection can complete whatever
            // state it needs once loaded.
            formViews.DeserializationSetup();
        }

        #region IFormModel Members
        /// <summary>
        /// Gets the form view object by name.
        /// </summary>
        /// <param name="theName">Name of the form view.</param>
        /// <returns><see cref="IFormViewModel"/> object.</returns>
        public IFormViewModel GetFormViewByName(String theName)
        {
            return this.formViews.GetFormViewByName(theName);
        }

        /// <summary>
        /// Gets the form view by id.
        /// </summary>
        /// <param name="theId">Guiid of the form view.</param>
        /// <returns><see cref="IFormViewModel"/> object.</returns>
        public IFormViewModel GetFormViewById(Guid theId)
        {
            return this.formViews[theId];
        }
        #endregion

        /// <summary>
        /// Creates the form view.
        /// </summary>
        /// <param name="theName">Name of the form view.</param>
        /// <returns><see cref="FormViewModel"/> object.</returns>
        internal FormViewModel CreateFormView(String theName)
        {
            FormViewModel view = new FormViewModel(theName);
            this.formViews.Add(view);

            // Only the first view created sets the default; later views leave it unchanged.
            if (this.defaultFormViewId == Guid.Empty)
            {
                this.defaultFormViewId = view.Id;
            }

            return view;
        }

        /// <summary>
        /// Deletes the form view.
        /// </summary>
        /// <param name="theId">Guiid of the form view.</param>
        internal void DeleteFormView(Guid theId)
        {
            // Deleting the default view leaves DefaultFormViewId pointing at an id that is no
            // longer in the collection.
            formViews.Delete(theId);
        }

        /// <summary>
        /// Gets or sets the collection of form views.
        /// </summary>
        public FormViewModelCollection FormViews
        {
            get { return this.formViews; }
            set
            {
                this.formViews = value;
            }
        }

        /// <summary>
        /// Gets or sets of the indexers.
        /// </summary>
        public FormViewIndexerCollection FormViewIndexers
        {
            get { return this.formViewIndexers; }
            set
            {
                this.formViewIndexers = value;
            }
        }

        /// <summary>
        /// Gets the guid of the default form view.
        /// </summary>
        public Guid DefaultFormViewId
        {
            get { return this.defaultFormViewId; }
            set
            {
                this.defaultFormViewId = value;
            }
        }

        /// <summary>
        /// Gets the form views.
        /// </summary>
        /// <returns>array of <see cref="IFormViewModel"/></returns>
        public IFormViewModel[] GetViews()
        {
            return this.formViews.ToArray();
        }

        /// <summary>
        /// Tests whether the form view name allowed.
        /// </summary>
        /// <param name="theName">Name of the view.</param>
        /// <param name="theMessage">Descriptive message.</param>
        /// <returns>True if the name is creatable else false.</returns>
        public bool IsFormViewCreatable(String theName, out string theMessage, Boolean CheckForDuplicates)
        {
            // A null name throws NullReferenceException here; a name made only of spaces becomes
            // empty and is rejected as invalid.
            theName = theName.Trim();
            bool isCreatable = false;
            if (!String.IsNullOrEmpty(theName))
            {
                isCreatable = SolutionUtility.IsNameValid(theName);
            }
            theMessage = null;
            if (!isCreatable)
            {
                theMessage = Properties.Resources.InvalidName;
            }
            else if (CheckForDuplicates && this.formViews.GetFormViewByName(theName) != null)
            {
                theMessage = Properties.Resources.DuplicateName;
                isCreatable = false;
            }

            return isCreatable;
        }

        /// <summary>
        /// Gets the default form view.
        /// </summary>
        /// <returns>DefaultFormView.</returns>
        public IFormViewModel GetDefaultFormView()
        {
            return this.GetFormViewById(this.defaultFormViewId);
        }

        /// <summary>
        /// Gets the indexers with default value.
        /// </summary>
        /// <returns></returns>
        public FormViewIndexerValueCollection GetInitialIndexers()
        {
            FormViewIndexerValueCollection views = new FormViewIndexerValueCollection();
            // The locale value is the current culture's LCID as a decimal string, so the first
            // layout depends on the culture of the machine that creates the model.
            views.Add(new FormViewIndexerValue(SolutionConstants.FORM_VIEW_INDEXER_LOCALE, CultureInfo.CurrentCulture.LCID.ToString()));
            views.Add(new FormViewIndexerValue(SolutionConstants.FORM_VIEW_INDEXER_FORM_FACTOR, SolutionConstants.FormFactor.Large.ToString()));

            return views;
        }
    }
}

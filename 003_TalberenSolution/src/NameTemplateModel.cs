/*
 * Wraps a name template collection together with an overwrite behavior that starts as PublishAll.
 * Adding, deleting, lookups and duplicate checks pass straight to the collection, so its rules on
 * unique, non-blank, case-insensitive names hold here too.
 */
using System.Collections.Generic;
using Talberen.Solution;



namespace Talberen.Solution
{
    public class NameTemplateModel
    {
        private NameTemplateCollection _nameTemplates;
        private bool _isModelDirty;

        public NameTemplateOverwriteBehavior OverwriteBehavior { get { return theOverwriteBehavior; } set { theOverwriteBehavior = value; } }

        private NameTemplateOverwriteBehavior theOverwriteBehavior;

        public NameTemplateModel()
        {
            _nameTemplates = new NameTemplateCollection();
            theOverwriteBehavior = NameTemplateOverwriteBehavior.PublishAll;
        }

        /// <summary>
        /// Returns the collection's live list, so changes made to it are changes to the model.
        /// </summary>
        public List<NameTemplate> NameTemplates
        {
            get { return _nameTemplates.NameTemplates; }
        }   
      
        /// <summary>
        /// Throws when the name is blank or already used; otherwise returns the new template.
        /// </summary>
        public INameTemplate AddNameTemplate(string Name, string Template, string SeedValue)
		{
			return _nameTemplates.AddNameTemplate(Name, Template, SeedValue);
        }

        public bool Delete(string nametemplateName)
        {
          return _nameTemplates.RemoveNameTemplate(nametemplateName);
        }

        public INameTemplate GetNameTemplateByName(string nametemplateName)
        {
            return _nameTemplates.GetNameTemplateByName(nametemplateName);
        }

        public bool IsDuplicateNameTemplate(string nametemplateName, out string theMessage)
        {
            return _nameTemplates.IsDuplicateNameTemplate(nametemplateName, out theMessage);
        }        
    }
}

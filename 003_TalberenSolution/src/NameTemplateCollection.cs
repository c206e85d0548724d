/*
 * Holds name templates in a list and keeps their names unique, comparing case-insensitively under
 * the invariant culture. Additions go through IsDuplicateNameTemplate, which also rejects blank
 * names. Lookups by name or Id return null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using Talberen.Solution;

namespace Talberen.Solution
{    
    public class NameTemplateCollection : INameTemplateCollection
    {
        private List<NameTemplate> _nametemplates;
        public NameTemplateCollection()
        {
            this.NameTemplates = new List<NameTemplate>();
        }

        /// <summary>
        /// The list is excluded from XML serialization.
        /// </summary>
        [XmlIgnore]
        public List<NameTemplate> NameTemplates
        {
            get { return _nametemplates; }
            set { _nametemplates = value; }
        }
        
        public INameTemplate this[int i]
        {
            get
            {
                return NameTemplates[i];
            }
        }

        /// <summary>
        /// Only NameTemplate instances can be stored, because any other INameTemplate
        /// implementation fails the cast. A blank name, or one that matches an existing name
        /// case-insensitively, raises the exception and leaves the list unchanged.
        /// </summary>
        public void AddNameTemplate(INameTemplate nametemplate)
        {
            string msg;
            bool isDuplicateName = IsDuplicateNameTemplate(nametemplate.Name, out msg);
            if (!isDuplicateName)
            {
                NameTemplates.Add((NameTemplate)nametemplate);
            }
            else
            {
                throw new Exception("Unable to add nametemplate. \nError: Duplicate NameTemplate name.");
            }
        }

        public INameTemplate AddNameTemplate(string Name, string Template, string SeedValue)
        {
            NameTemplate p = new NameTemplate(Name, Template, SeedValue);
            this.AddNameTemplate(p);
            return p;
        }
        
        /// <summary>
        /// Returns false when the list is empty or no template has this name. Matching ignores
        /// case, so "Invoice" removes "INVOICE".
        /// </summary>
        public bool RemoveNameTemplate(string Name)
        {
            bool status = false;
            if (NameTemplates.Count > 0)
            {
                NameTemplate p = (NameTemplate)GetNameTemplateByName(Name);
                if (p != null)
                {
                    status = NameTemplates.Remove(p);
                }
            }
            return status;
        }

        public INameTemplate GetNameTemplateByGuid(Guid guid)
        {
            return _nametemplates.Find(l => l.Id == guid);
        }

        public INameTemplate GetNameTemplateByName(string Name)
        {
            return _nametemplates.Find(l => String.Compare(l.Name, Name, StringComparison.InvariantCultureIgnoreCase) == 0);
        }

        /// <summary>
        /// Reports true for two reasons, told apart by the resource message: the name is empty or
        /// whitespace after trimming, or the name is already used. "  " gives the invalid-name
        /// message, and "invoice" against an existing "Invoice" gives the duplicate message.
        /// Otherwise it returns false with a null message.
        /// </summary>
        public bool IsDuplicateNameTemplate(string nametemplateName, out string theMessage)
        {
            theMessage = null;

            if (string.IsNullOrEmpty(nametemplateName.Trim()))
            {
                theMessage = Properties.Resources.InvalidNameTemplateName;
                return true;
            }

            bool theStatus = (GetNameTemplateByName(nametemplateName) != null);

            if (theStatus)
            {
                theMessage = Properties.Resources.DuplicateName;
            }

            return theStatus;
        }

        public int GetNameTemplateCount()
        {
            return NameTemplates.Count;
        }
    }
}

using System;
using Microsoft.SharePoint;
using ZenteVex.SVCore;

/// <summary>
/// Specific class for all operations that relate to the addlist option of SVAdmin.
/// </summary>
namespace ZenteVex.Admin.Operation
{
	/// <summary>
	/// Handles the addlist command. It creates a list on the web at the given URL from a template
	/// found by name or by numeric type.
	/// </summary>
	public class OperationAddListImpl : OperationCommon, IOperation
	{
		/// <summary>
		/// variables that hold parameter data from add list from the command line
		/// </summary>
		private string url;
		private string name;
		private string description;
		private string template;
		
		/// <summary>
        /// initialize the add list operation
        /// </summary>
        /// <param name="theUrl">the url to add a file to</param>
        /// <param name="theName">the name of the new list</param>
        /// <param name="theDescription">a description of the list</param>
        /// <param name="theTemplate">template to us to create the custom list</param>
		public OperationAddListImpl(string theUrl, string theName, string theDescription, string theTemplate)
		{
			url = theUrl;
			name = theName;
			description = theDescription;
			template = theTemplate;

			// Only a null description is replaced with an empty string. The template and name are
			// passed on exactly as given.
			if(description == null)
			{
				description = "";
			}
		}

        /// <summary>
        /// Given a list of template files look for the specific template given
        /// </summary>
        /// <param name="theListTemplates">The list of templates to search</param>
        /// <param name="theTemplate">The template to search for</param>
        /// <returns>null if not found else the template itself</returns>
		private SPListTemplate SearchForListTemplate(SPListTemplateCollection theListTemplates, string theTemplate)
		{
			SPListTemplate aList = null;
			foreach(SPListTemplate aTemplate in theListTemplates)
			{
				// A template matches on its display name or on its numeric type written as a
				// string. For example, "100" matches a template whose Type cast to int is 100. The
				// first match in collection order wins.
				if(aTemplate.Name == theTemplate || ((int)aTemplate.Type).ToString() == theTemplate)
				{
					aList = aTemplate;
					break;
				}
			}
			return aList;
		}

        /// <summary>
        /// search through all custom templates assoiated with a site and then through the regular templates
        /// if templates are not found in either set return null otherwise return the template
        /// </summary>
        /// <param name="theWeb">The web holding the custom template</param>
        /// <param name="theTemplate">the template to search for</param>
        /// <returns>Null if the template couldn't be found otherwise return the actual template</returns>
		private SPListTemplate FindListTemplate(SPWeb theWeb, string theTemplate)
		{
			SPListTemplate aList = null;
			// first look in the site specific templates
			aList = SearchForListTemplate(theWeb.Site.GetCustomListTemplates(theWeb), theTemplate);
			// Custom templates are searched first, so a custom template with the same name as a
			// built-in one takes precedence over it.
			if(aList == null)
			{
				// then check for the global templates...there is another way to do this...but
				// it always throws an exception if the template can't be found.
				aList = SearchForListTemplate(theWeb.ListTemplates, theTemplate);
			}
			return aList;
		}
		/// <summary>
        /// implements the workflow of the addlist operation
        /// </summary>
		public void Execute()
		{
			// The using block disposes the site/web pair even when the template lookup throws.
			using(SiteWebPair aPair = SVCoreUtility.GetSiteWebPair(url))
			{
				SPWeb web = aPair.Web;
				SPListTemplate template = FindListTemplate(web, this.template);
				if(template != null)
				{
					web.Lists.Add(name, description, template);
				} 
				else
				{
					// Reached when neither collection matches, so no list is created.
					throw new Exception("List Template could not be found.");
				}
			}
		}
	}
}

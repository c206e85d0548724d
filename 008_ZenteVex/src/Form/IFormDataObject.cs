/*
 * A named form data source that loads data into an XML document from a data-connection node, and
 * answers lookups for a field and search key.
 */
using System.Xml;
using ZenteVex.Core;
using Microsoft.SharePoint;

namespace ZenteVex.Form
{
	public interface IFormDataObject
	{
		// Properties
		string Name
		{
			get ;
		}
		

		// Methods
		void Retrieve(XmlDocument theXmlDocument, XmlNode theDataConnectionNode, XmlNamespaceManager theNamespaceManager, IConfiguration theCurrentConfiguration);
		
        /// <summary>
        /// Returns a LookupInfo; it takes the form XML as a string and the SharePoint list item
        /// alongside the current configuration.
        /// </summary>
        LookupInfo ProcessLookup(string theViewName, string theFormReference, string theField, string theSearchKey, SPListItem theListItem, string theFormElementId, string theXml, IConfiguration theCurrentConfiguration);
	}
}

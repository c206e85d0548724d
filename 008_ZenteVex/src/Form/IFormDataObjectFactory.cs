/*
 * Builds an IFormDataObject from an XML node, namespace manager and directory string.
 */
using System.Xml;

namespace ZenteVex.Form
{
	public interface IFormDataObjectFactory
	{
		// Methods
		IFormDataObject Create(XmlNode theDataObjectNode, XmlNamespaceManager theXmlNamespaceManager, string theDirectory);
	}
}

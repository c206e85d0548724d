/*
 * Internal contract whose one method receives an XML node and a Hashtable item, and returns
 * nothing.
 */
using System.Xml;
using System.Collections;

namespace ZenteVex.Form
{
	internal interface CustomControlObjectReplacementModifier
	{
		// Methods
		void Modify( XmlNode theNode, Hashtable theItem );
	}
}

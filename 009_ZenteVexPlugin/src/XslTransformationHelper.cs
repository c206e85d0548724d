using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// Applies an XSL file to an XML string.
	/// </summary>
	public class XslTransformationHelper
	{
		public static string TransformToString(string theXml, string theXslFilename)
		{
			XslCompiledTransform transform = new XslCompiledTransform();
			transform.Load(theXslFilename);

			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(theXml);

			using (StringWriter writer = new StringWriter())
			{
				transform.Transform(document, null, writer);
				return writer.ToString();
			}
		}
	}
}

using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace ZenteVex.Form
{
	/// <summary>
	/// Applies an XSL file to an XML string.
	/// </summary>
	public class XSLTransformationHelper
	{
		/// <summary>
		/// The style sheet may use document(); neither it nor the input may fetch DTDs.
		/// </summary>
		public static string TransformToString(string theXml, string theXslFilename)
		{
			XslCompiledTransform transform = new XslCompiledTransform();
			transform.Load(theXslFilename, new XsltSettings(true, false), new XmlUrlResolver());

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

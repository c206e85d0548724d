using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace ZenteVex.Plugin
{
	/// <summary>
	/// Applies an XSL file to an XML string. The output declares UTF-8, as its callers write it.
	/// </summary>
	public class XslTransformationHelper
	{
		private class Utf8StringWriter : StringWriter
		{
			public override Encoding Encoding { get { return Encoding.UTF8; } }
		}

		public static string TransformToString(string theXml, string theXslFilename)
		{
			XslCompiledTransform transform = new XslCompiledTransform();
			transform.Load(theXslFilename);

			XmlDocument document = new XmlDocument();
			document.XmlResolver = null;
			document.LoadXml(theXml);

			using (StringWriter writer = new Utf8StringWriter())
			{
				transform.Transform(document, null, writer);
				return writer.ToString();
			}
		}
	}
}

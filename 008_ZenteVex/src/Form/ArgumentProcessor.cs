using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.SharePoint;
using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	/// <summary>
	/// Fills the argument references in lookup clauses, parameters and texts: [%NAME%] with the
	/// environment variable NAME, [/my:myFields/my:x] with the form field's value (several matches
	/// joined by commas; a path starting with "." is taken relative to the current form element),
	/// and, where a list item is given, [Column] with the item's column value. A reference that
	/// gives no value stays as written.
	/// </summary>
	public class ArgumentProcessor
	{
		private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private SPListItem listItem;
		private XmlDocument xmlDocument;
		private XmlNamespaceManager namespaceManager;
		private XmlNode currentNode;
		private bool xmlEscape;

		public ArgumentProcessor(string theXml) : this(null, theXml)
		{
		}

		public ArgumentProcessor(SPListItem theListItem, string theXml)
		{
			listItem = theListItem;
			if (theXml != null && theXml.Length > 0)
			{
				xmlDocument = new XmlDocument();
				xmlDocument.XmlResolver = null;
				xmlDocument.LoadXml(theXml);
				namespaceManager = FormUtility.LoadXmlNamespace(xmlDocument);
			}
		}

		public string ProcessArgumentSubstitutions(string theArguments)
		{
			return ProcessArgumentSubstitutions(theArguments, null);
		}

		/// <summary>
		/// theFormElementId is the XPath of the form element that relative references start from.
		/// </summary>
		public string ProcessArgumentSubstitutions(string theArguments, string theFormElementId, bool theXmlEscape = false)
		{
			if (theArguments == null)
			{
				return null;
			}
			currentNode = null;
			xmlEscape = theXmlEscape;
			if (xmlDocument != null && theFormElementId != null && theFormElementId.Length > 0)
			{
				currentNode = xmlDocument.SelectSingleNode(theFormElementId, namespaceManager);
			}
			string result = Regex.Replace(theArguments, @"\[%([^%\]]+)%\]", ReplaceEnvironmentVariable);
			if (xmlDocument != null)
			{
				result = Regex.Replace(result, @"\[(\.{0,2}/[^\]]+)\]", ReplaceXmlValue);
			}
			if (listItem != null)
			{
				result = Regex.Replace(result, @"\[([^\]/%.$][^\]]*)\]", ReplaceColumnValue);
			}
			if (logger.IsDebugEnabled)
			{
				logger.Debug("Arguments {0} became {1}", theArguments, result);
			}
			return result;
		}

		private string ReplaceEnvironmentVariable(Match m)
		{
			string value = Environment.GetEnvironmentVariable(m.Groups[1].Value.Trim());
			return value != null ? value : m.Value;
		}

		private string ReplaceXmlValue(Match m)
		{
			string path = m.Groups[1].Value;
			XmlNodeList nodes;
			try
			{
				nodes = path.StartsWith(".") && currentNode != null
					? currentNode.SelectNodes(path, namespaceManager)
					: xmlDocument.SelectNodes(path.TrimStart('.'), namespaceManager);
			}
			catch (Exception e)
			{
				logger.Warn("Exception thrown (continuing): {0}", e.ToString());
				return m.Value;
			}
			if (nodes.Count == 0)
			{
				return m.Value;
			}
			StringWriter sw = new StringWriter();
			for (int i = 0; i < nodes.Count; i++)
			{
				if (i > 0)
				{
					sw.Write(",");
				}
				sw.Write(nodes[i].NodeType == XmlNodeType.Attribute ? nodes[i].Value : nodes[i].InnerText);
			}
			return xmlEscape ? System.Security.SecurityElement.Escape(sw.ToString()) : sw.ToString();
		}

		private string ReplaceColumnValue(Match m)
		{
			try
			{
				object value = listItem[m.Groups[1].Value];
				return value == null ? "" : xmlEscape ? System.Security.SecurityElement.Escape(value.ToString()) : value.ToString();
			}
			catch (ArgumentException)
			{
				return m.Value;
			}
		}
	}
}

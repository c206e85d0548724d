using System;
using System.Collections;
using System.Xml;
using ZenteVex.SVCore;
using ZenteVex.SVRemotable;

namespace ZenteVex.Form
{
	/// <summary>
	/// The reverse of ObjectToXmlComposer: fills a web service request object (and the arrays and
	/// nested objects it holds) from the form fields its input mappings name. theFieldNames
	/// receives the dotted web service field paths of the mappings.
	/// </summary>
	public class XmlToObjectComposer
	{
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

		private XmlDocument xmlDocument;
		private XmlNode xmlElement;
		private object obj;
		private TalberenMappingDataCollection mappingDataCollection;
		private ArrayList fieldNames;
		private FileContent fileContent;
		private IInstanceFactory instanceFactory;
		private XmlNamespaceManager nm;

		public XmlToObjectComposer(XmlDocument theXmlDocument, object theObject, TalberenMappingDataCollection theMappingDataCollection,
			ArrayList theFieldNames, FileContent theFileContent, IInstanceFactory theInstanceFactory)
		{
			xmlDocument = theXmlDocument;
			obj = theObject;
			mappingDataCollection = theMappingDataCollection;
			fieldNames = theFieldNames;
			fileContent = theFileContent;
			instanceFactory = theInstanceFactory;
			nm = FormUtility.LoadXmlNamespace(theXmlDocument);
		}

		public XmlToObjectComposer(XmlNode theXmlElement, object theObject, TalberenMappingDataCollection theMappingDataCollection,
			ArrayList theFieldNames, FileContent theFileContent, IInstanceFactory theInstanceFactory, XmlNamespaceManager theXmlnm)
		{
			xmlElement = theXmlElement;
			obj = theObject;
			mappingDataCollection = theMappingDataCollection;
			fieldNames = theFieldNames;
			fileContent = theFileContent;
			instanceFactory = theInstanceFactory;
			nm = theXmlnm;
		}

		private void CollectFieldNames()
		{
			foreach (TalberenMappingData d in mappingDataCollection)
			{
				if (!fieldNames.Contains(d.WebServiceField))
				{
					fieldNames.Add(d.WebServiceField);
				}
			}
		}

		private RepeatingSectionToStructArrayComposer GetComposer(XmlNode theNode, object theRoot)
		{
			if (theNode == null)
			{
				return new RepeatingSectionToStructArrayComposer(xmlDocument, theRoot, mappingDataCollection, instanceFactory, fieldNames, nm, fileContent);
			}
			return new RepeatingSectionToStructArrayComposer(theNode, theRoot, mappingDataCollection, instanceFactory, fieldNames, nm, fileContent);
		}

		/// <summary>
		/// Fills the object, a theTypeName, from the whole form or section.
		/// </summary>
		public void Compose(string theTypeName)
		{
			trace_logger.Entering();
			CollectFieldNames();
			GetComposer(xmlElement, obj).ComposeArrayParametrs();
			trace_logger.Exiting();
		}

		/// <summary>
		/// Builds an array of theTypeName with one element for each section holding the first
		/// form field mapped to a field of that type; each element is filled from its section.
		/// </summary>
		public object ComposeArrayParameters(string theTypeName)
		{
			trace_logger.Entering();
			CollectFieldNames();
			ArrayList elements = new ArrayList();
			foreach (TalberenMappingData d in mappingDataCollection)
			{
				string path = d.WebServiceField.Contains(".") ? d.WebServiceField.Substring(0, d.WebServiceField.LastIndexOf(".")) : d.WebServiceField;
				if (!path.EndsWith(theTypeName))
				{
					continue;
				}
				XmlNode scope = xmlElement != null ? xmlElement : xmlDocument.DocumentElement;
				foreach (XmlNode node in scope.SelectNodes(".//my:" + d.FormField, nm))
				{
					object element = elements.Count == 0 ? obj : instanceFactory.CreateInstance(theTypeName);
					GetComposer(node.ParentNode, element).ComposeArrayParametrs();
					elements.Add(element);
				}
				break;
			}
			Array theReturn = Array.CreateInstance(obj.GetType(), elements.Count);
			elements.CopyTo(theReturn);
			trace_logger.Exiting();
			return theReturn;
		}
	}
}

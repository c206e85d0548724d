using System;
using System.Collections;
using System.Xml;
using ZenteVex.SVRemotable;
using ZenteVex.SVCore;

namespace ZenteVex.Form
{
	/// <summary>
	/// Writes the array fields of a service result object to the form's repeating sections: the
	/// reverse of RepeatingSectionToStructArrayComposer. A repeating field's web-service path
	/// minus its last segment names the array (the loop); the section row is the parent of the
	/// loop's first form field, and it is repeated once for each element of the array.
	/// </summary>
	public class StructArrayToRepeatingSectionComposer
	{
		private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
		object obj;
		XmlDocument xmlDocument;
		XmlNode xmlElement;
		TalberenMappingDataCollection mappingDataCollection;
		ArrayList arrayFields;
		XmlNamespaceManager nm;

		public StructArrayToRepeatingSectionComposer(object theObject, XmlDocument theXmlDocument, TalberenMappingDataCollection theMappingDataCollection, ArrayList theArrayFields)
		{
			this.obj = theObject;
			this.xmlDocument = theXmlDocument;
			this.mappingDataCollection = theMappingDataCollection;
			this.arrayFields = theArrayFields;
			this.nm = FormUtility.LoadXmlNamespace(theXmlDocument);
		}

		public StructArrayToRepeatingSectionComposer(object theObject, XmlNode theXmlElement, TalberenMappingDataCollection theMappingDataCollection, ArrayList theArrayFields, XmlNamespaceManager theXmlnm)
		{
			this.obj = theObject;
			this.xmlElement = theXmlElement;
			this.mappingDataCollection = theMappingDataCollection;
			this.arrayFields = theArrayFields;
			this.nm = theXmlnm;
		}

		public void Compose()
		{
			trace_logger.Entering();
			// The fields of each loop, in the order they were mapped.
			Hashtable loops = new Hashtable();
			ArrayList loopNames = new ArrayList();
			foreach (string field in arrayFields)
			{
				string loop = field.Contains(".") ? field.Substring(0, field.LastIndexOf(".")) : field;
				if (!loops.ContainsKey(loop))
				{
					loops[loop] = new ArrayList();
					loopNames.Add(loop);
				}
				((ArrayList)loops[loop]).Add(field);
			}

			XmlNode scope = xmlDocument != null ? (XmlNode)xmlDocument : xmlElement;
			ReflectionWrapper objWrapper = new ReflectionWrapper(obj);
			foreach (string loop in loopNames)
			{
				ArrayList fields = (ArrayList)loops[loop];
				Array values = objWrapper.DoesFieldExist(loop) ? objWrapper.GetObjectValue(loop) as Array : null;
				TalberenMappingData first = mappingDataCollection.GetDataForWebServiceField((string)fields[0]);
				XmlNode firstNode = scope.SelectSingleNode(".//my:" + first.FormField, nm);
				if (values == null || firstNode == null || firstNode.ParentNode == null)
				{
					trace_logger.Info("Loop NA: {0}", loop);
					continue;
				}

				XmlNode row = firstNode.ParentNode;
				XmlNode section = row.ParentNode;
				// Rows beyond the first are dropped, and the first is cloned for every element.
				foreach (XmlNode other in section.SelectNodes("my:" + row.LocalName, nm))
				{
					if (other != row)
						section.RemoveChild(other);
				}
				XmlNode template = row.CloneNode(true);
				XmlNode previous = row;
				for (int i = 0; i < values.Length; i++)
				{
					XmlNode current = row;
					if (i > 0)
					{
						current = template.CloneNode(true);
						section.InsertAfter(current, previous);
					}
					ReflectionWrapper elementWrapper = new ReflectionWrapper(values.GetValue(i));
					foreach (string field in fields)
					{
						TalberenMappingData d = mappingDataCollection.GetDataForWebServiceField(field);
						XmlNode node = current.SelectSingleNode(".//my:" + d.FormField, nm);
						if (node != null)
						{
							node.InnerText = elementWrapper.GetStringValue(field.Substring(field.LastIndexOf(".") + 1));
						}
					}
					previous = current;
				}
				if (values.Length == 0)
				{
					section.RemoveChild(row);
				}
			}
			trace_logger.Exiting();
		}
	}
}

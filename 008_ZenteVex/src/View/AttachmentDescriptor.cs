/*
 * Wraps an XML document of /Attachments/Attachment elements, listing attachment names for one
 * assignment id and carrying a URL prefix for callers.
 */
using System.Collections.Generic;
using System.Collections;
using System.Xml;

namespace ZenteVex.View
{
    public class AttachmentDescriptor
    {
        private XmlDocument xmlDocument;
        private string urlPrefix;

        public AttachmentDescriptor(XmlDocument theXmlDocument, string theUrlPrefix)
        {
            xmlDocument = theXmlDocument;
            urlPrefix = theUrlPrefix;
        }

        public AttachmentDescriptor(string theXml, string theUrlPrefix)
        {
            xmlDocument = new XmlDocument();
            // Cleared before LoadXml so the parser fetches no external DTDs or entities that the
            // markup references.
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(theXml);
            urlPrefix = theUrlPrefix;
        }

        public IList GetAttachments(long theAssignmentId)
        {
            ArrayList result = new ArrayList();
            // The id goes into a quoted XPath literal; for example, 42 gives [@AssignmentId='42'].
            // No match yields an empty list.
            XmlNodeList xmlNodes = xmlDocument.SelectNodes("/Attachments/Attachment[@AssignmentId='" + theAssignmentId + "']");
            for (int i = 0; i < xmlNodes.Count; i++)
            {
                XmlNode xmlNode = xmlNodes[i];
                // Each matching element needs a Name attribute, since the attribute indexer
                // returns null when it is absent.
                result.Add(new AttachmentInfo(xmlNode.Attributes["Name"].Value));
            }

            return result;
        }

        public string UrlPrefix
        {
            get { return urlPrefix; }
        }
    }
}

/*
 * Copies values from an object into a form's XML, either a whole document or one subtree. Compose
 * first records a "//my:" path for every mapping. It then passes all repeating mappings in one
 * batch to StructArrayToRepeatingSectionComposer. Last, for each non-repeating mapping, it writes
 * the object's string value for that web-service field into the first matching my: node. The
 * target is either the document or the element, whichever constructor was used, and the other one
 * stays null.
 */
using System;
using ZenteVex.SVRemotable;
using System.Xml;
using System.Collections;
using ZenteVex.SVCore;
using System.Reflection;

namespace ZenteVex.Form
{
    /// <summary>
    /// Reads fields from the web service field and writes them to the xml fragment.
    /// </summary> 
    public class ObjectToXmlComposer
    {
        object obj;
        XmlDocument xmlDocument;
        TalberenMappingDataCollection mappingDataCollection;
        private static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Gets one entry per mapping, repeating or not, on each Compose call, and is never
        /// cleared, so calling Compose twice gives duplicate entries.
        /// </summary>
        ArrayList updatedXPaths;
        XmlNode xmlElement;
        /// <summary>
        /// In element mode the caller must supply this manager, because Compose only builds one
        /// itself when a document was given, and every query resolves the my: prefix through it.
        /// </summary>
        XmlNamespaceManager nm;

        public ObjectToXmlComposer(Object theObject, XmlDocument theXmlDocument, TalberenMappingDataCollection theMappingDataCollection)
        {
            this.obj = theObject;
            this.xmlDocument = theXmlDocument;
            this.mappingDataCollection = theMappingDataCollection;
            this.updatedXPaths = new ArrayList();
        }

        public ObjectToXmlComposer(Object theObject, XmlNode theXmlElement, TalberenMappingDataCollection theMappingDataCollection, XmlNamespaceManager theXmlnm)
        {
            this.obj = theObject;
            this.xmlElement = theXmlElement;
            this.mappingDataCollection = theMappingDataCollection;
            this.updatedXPaths = new ArrayList();
            nm = theXmlnm;
        }

        /// <summary>
        /// Null when the element constructor was used.
        /// </summary>
        public XmlDocument Document { get { return this.xmlDocument; } }

        public ArrayList UpdatedXPaths { get { return this.updatedXPaths; } }

        public void Compose()
        {
            trace_logger.Entering();
            // A caller-supplied manager takes priority; one is loaded from the document only when
            // none was given.
            if (xmlDocument != null && nm == null)
            {
                   nm = FormUtility.LoadXmlNamespace(xmlDocument);
            }
                

            ArrayList arrayFields = new ArrayList();

            foreach (TalberenMappingData d in mappingDataCollection)
            {
                if (d.Repeating)
                {
                    trace_logger.Info("Repeating Field: {0}", d.WebServiceField);
                    arrayFields.Add(d.WebServiceField);

                }
                // Added before anything is written, so the list reflects the mappings and not the
                // nodes actually found or changed.
                this.updatedXPaths.Add("//my:" + d.FormField);
            }

            // Handle the top-level array objects.
            if (arrayFields.Count > 0)
            {
                StructArrayToRepeatingSectionComposer c;
                // The repeating composer gets the same target mode as this one, plus the
                // web-service field names of every repeating mapping.
                if (xmlDocument != null)
                    c = new StructArrayToRepeatingSectionComposer(this.obj, xmlDocument, mappingDataCollection, arrayFields);
                else
                    c = new StructArrayToRepeatingSectionComposer(this.obj, xmlElement, mappingDataCollection, arrayFields, nm);
                c.Compose();
            }

            // Handle the non-Repeating elements, which will be the majority of the bindings.
            ReflectionWrapper objWrapper = new ReflectionWrapper(obj);
            foreach (TalberenMappingData d in mappingDataCollection)
            {
                if (d.Repeating == false)
                {
                    XmlNode node;
                    // Document mode searches from the root with "//", while element mode uses
                    // ".//" so the search stays inside the subtree; in both modes only the first
                    // match is written.
                    if (this.xmlDocument != null)
                    {
                        node = this.xmlDocument.SelectSingleNode("//my:" + d.FormField, nm);
                    }
                    else
                    {
                        node = this.xmlElement.SelectSingleNode(".//my:" + d.FormField, nm);
                    }

                    if (node != null)
                    {
                        string value = objWrapper.GetStringValue(d.WebServiceField);
                        node.InnerText = value;
                        // The mask is applied after InnerText is set, so only the log hides the
                        // value. The test is a case-insensitive substring match, so a field named
                        // "UserPassword2" is masked too.
                        if (d.FormField.ToLower().Contains("password")) value = new string('*', value.Length);
                        trace_logger.Info("Set Value: {0} = {1}", d.FormField, value);
                    }
                    else
                    {
                        // A missing node is only logged, and the field is skipped without an
                        // error.
                        trace_logger.Info("Value NA: {0}", d.FormField);
                    }
                }
            }
            trace_logger.Exiting();
        }
    }
}

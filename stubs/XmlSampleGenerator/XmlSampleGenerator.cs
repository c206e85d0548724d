// Stand-in for the XmlSampleGenerator sample library (Microsoft.Xml.XMLGen), which is not a served package:
// writes an instance of a schema's global element with sample values, each repeated element at most
// MaxThreshold times and each list value ListLength items long.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Microsoft.Xml.XMLGen
{
    public class XmlSampleGenerator
    {
        readonly XmlSchemaSet schemaSet;
        readonly XmlQualifiedName rootElement;
        readonly Stack<XmlSchemaType> types = new Stack<XmlSchemaType>();

        public int MaxThreshold { get; set; } = 5;

        public int ListLength { get; set; } = 3;

        public XmlSampleGenerator(XmlSchemaSet schemaSet, XmlQualifiedName rootElement)
        {
            this.schemaSet = schemaSet;
            this.rootElement = rootElement;
        }

        public void WriteXml(XmlWriter writer)
        {
            schemaSet.Compile();
            var root = (XmlSchemaElement)schemaSet.GlobalElements[rootElement];
            if (root == null)
                throw new XmlSchemaException("Element " + rootElement + " is not declared in the schema set.");
            WriteElement(writer, root);
        }

        void WriteElement(XmlWriter writer, XmlSchemaElement element)
        {
            XmlSchemaType type = element.ElementSchemaType;
            // A type that contains itself is written once on each path.
            if (element.IsAbstract || types.Contains(type))
                return;
            writer.WriteStartElement(element.QualifiedName.Name, element.QualifiedName.Namespace);
            if (element.FixedValue != null || element.DefaultValue != null)
                writer.WriteString(element.FixedValue ?? element.DefaultValue);
            else if (type is XmlSchemaSimpleType simple)
                writer.WriteString(SampleValue(simple));
            else if (type is XmlSchemaComplexType complex)
            {
                types.Push(type);
                foreach (XmlSchemaAttribute attribute in complex.AttributeUses.Values)
                    if (attribute.Use != XmlSchemaUse.Prohibited)
                        writer.WriteAttributeString(attribute.QualifiedName.Name, attribute.QualifiedName.Namespace,
                            attribute.FixedValue ?? attribute.DefaultValue ?? SampleValue(attribute.AttributeSchemaType));
                if (complex.ContentType == XmlSchemaContentType.TextOnly && complex.Datatype != null)
                    writer.WriteString(SampleValue(complex.Datatype));
                else
                    WriteParticle(writer, complex.ContentTypeParticle);
                types.Pop();
            }
            writer.WriteEndElement();
        }

        void WriteParticle(XmlWriter writer, XmlSchemaParticle particle)
        {
            int count = Occurrences(particle);
            for (int i = 0; i < count; i++)
            {
                if (particle is XmlSchemaElement element)
                    WriteElement(writer, element);
                else if (particle is XmlSchemaChoice choice)
                {
                    if (choice.Items.Count > 0)
                        WriteParticle(writer, (XmlSchemaParticle)choice.Items[0]);
                }
                else if (particle is XmlSchemaGroupBase group)
                    foreach (XmlSchemaParticle item in group.Items)
                        WriteParticle(writer, item);
            }
        }

        int Occurrences(XmlSchemaParticle particle)
        {
            if (particle == null || particle.MaxOccurs == 0)
                return 0;
            // Optional elements are written too, so the sample shows every field.
            return (int)Math.Min(particle.MaxOccurs, Math.Max(1, MaxThreshold));
        }

        string SampleValue(XmlSchemaSimpleType type)
        {
            if (type.Content is XmlSchemaSimpleTypeRestriction restriction)
            {
                XmlSchemaEnumerationFacet first = restriction.Facets.OfType<XmlSchemaEnumerationFacet>().FirstOrDefault();
                if (first != null)
                    return first.Value;
            }
            if (type.Content is XmlSchemaSimpleTypeList list)
            {
                string item = SampleValue(list.BaseItemType);
                return string.Join(" ", Enumerable.Repeat(item, Math.Max(1, ListLength)));
            }
            if (type.Content is XmlSchemaSimpleTypeUnion union && union.BaseMemberTypes.Length > 0)
                return SampleValue(union.BaseMemberTypes[0]);
            return SampleValue(type.TypeCode);
        }

        static string SampleValue(XmlSchemaDatatype datatype)
        {
            return SampleValue(datatype.TypeCode);
        }

        static string SampleValue(XmlTypeCode code)
        {
            switch (code)
            {
                case XmlTypeCode.Boolean: return "true";
                case XmlTypeCode.Date: return "1900-01-01";
                case XmlTypeCode.DateTime: return "1900-01-01T01:01:01";
                case XmlTypeCode.Time: return "01:01:01";
                case XmlTypeCode.Duration: return "P1D";
                case XmlTypeCode.Decimal: case XmlTypeCode.Float: case XmlTypeCode.Double:
                case XmlTypeCode.Integer: case XmlTypeCode.Long: case XmlTypeCode.Int: case XmlTypeCode.Short:
                case XmlTypeCode.Byte: case XmlTypeCode.NonNegativeInteger: case XmlTypeCode.PositiveInteger:
                case XmlTypeCode.UnsignedLong: case XmlTypeCode.UnsignedInt: case XmlTypeCode.UnsignedShort:
                case XmlTypeCode.UnsignedByte: return "1";
                case XmlTypeCode.NegativeInteger: case XmlTypeCode.NonPositiveInteger: return "-1";
                case XmlTypeCode.Base64Binary: return "AQ==";
                case XmlTypeCode.HexBinary: return "01";
                case XmlTypeCode.AnyUri: return "http://localhost/";
                default: return "str";
            }
        }
    }
}

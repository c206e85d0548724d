// Stand-in for the transaction engine (ShuttleEngine): reads the field mapping of a transaction
// script (.txr) held as XML:
// <TxrScript Validation="true|false" Bapi="true|false">
//   <Uploads><Field Name="..." Type="STRING"><ListOfValues>...</ListOfValues></Field><Loop>...</Loop></Uploads>
//   <Downloads>...</Downloads>
//   <DocumentUploads><Field .../></DocumentUploads>
// </TxrScript>
// A Loop is a repeating group: its fields come as a nested ArrayList.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ShuttleEngine
{
    public class TransactionScript
    {
        public ArrayList Uploads { get; private set; }
        public ArrayList Downloads { get; private set; }
        public List<FieldInfo> DocumentUploads { get; private set; }
        public bool ValidationOn { get; private set; }
        public bool IsBapiScript { get; private set; }

        public TransactionScript(byte[] theScript)
        {
            XElement root = XDocument.Load(new MemoryStream(theScript)).Root;
            if (root == null || root.Name != "TxrScript")
            {
                throw new InvalidDataException("Not a transaction script.");
            }
            ValidationOn = (bool?)root.Attribute("Validation") ?? false;
            IsBapiScript = (bool?)root.Attribute("Bapi") ?? false;
            Uploads = ReadFields(root.Element("Uploads"));
            Downloads = ReadFields(root.Element("Downloads"));
            DocumentUploads = ReadFields(root.Element("DocumentUploads")).OfType<FieldInfo>().ToList();
        }

        static ArrayList ReadFields(XElement theParent)
        {
            ArrayList fields = new ArrayList();
            foreach (XElement node in theParent == null ? Enumerable.Empty<XElement>() : theParent.Elements())
            {
                if (node.Name == "Loop")
                {
                    fields.Add(ReadFields(node));
                }
                else
                {
                    XElement values = node.Element("ListOfValues");
                    fields.Add(new FieldInfo
                    {
                        Name = (string)node.Attribute("Name"),
                        FieldDataType = (FieldDataType)Enum.Parse(typeof(FieldDataType), (string)node.Attribute("Type") ?? "STRING"),
                        XmlListofValues = values == null ? null : values.ToString(SaveOptions.DisableFormatting)
                    });
                }
            }
            return fields;
        }
    }
}

/*
 * Builds a SOAP document/literal WSDL as XML text with LINQ to XML, either for a recorded
 * transaction script or for a query. CreateTxrWsdl and CreateQueryWsdl each fill an XML Schema
 * element with the request and response types, then pass it to CreateWsdlDocument, which wraps it
 * in messages, a port type, a binding and a service. Transaction field lists are ArrayLists whose
 * nested ArrayLists become numbered repeating line structures through the recursive
 * CreateLoopNodes. That recursion shares the instance counter mintLoopCount and the type map that
 * PopulateTxDataTypes must fill first. The two logon flags from the constructor decide whether the
 * RunWithSAPCreds operation and the WindowsCreds element and type appear, the async flag adds
 * RunAsync and GetRequestStatus, and any exception during generation is logged and yields an empty
 * string.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using System.Web;
using ShuttleEngine;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;

namespace BrineRio.Description
{

    /// <summary>
    /// Class to generate the BrineRio endpoint WSDL.
    /// </summary>
    internal class WsdlGenerator
    {
        /// <summary>
        /// Shared static logger used for progress messages and for the exceptions that both public
        /// builders catch instead of rethrowing.
        /// </summary>
        private static readonly log4net.ILog logMessage = log4net.LogManager.GetLogger("ServerDevTrace");

        /// <summary>
        /// Maps engine field data types to XML Schema type names for transaction fields. It stays
        /// null until PopulateTxDataTypes runs, and CreateLoopNodes reads it without a null check,
        /// so it must be filled before any field nodes are built.
        /// </summary>
        private Dictionary<ShuttleEngine.FieldDataType, string> mobjTxDataTypes;

        /// <summary>
        /// The four namespaces used to build element names: s for XML Schema elements, tns as the
        /// target namespace of every generated type, and wsdl for the document structure. The
        /// prefixes s and tns are also declared on the root, which is what lets the "s:..." and
        /// "tns:..." strings in type attributes resolve.
        /// </summary>
        private XNamespace s = "http://www.w3.org/2001/XMLSchema";
        private XNamespace tns = "http://talberen.com/server/";
        private XNamespace wsdl = "http://schemas.xmlsoap.org/wsdl/";
        /// <summary>
        /// Selects which soapAction URI family CreateWsdlDocument writes into the binding, for a
        /// transaction or for a query.
        /// </summary>
        private enum ProductEnum { TRANSACTION, QUERY };

        /// <summary>
        /// Holders of the fixed local names, tag names and attribute values used throughout. They
        /// are created once in the constructor and every builder method reads them.
        /// </summary>
        private WSDLAttributes wsdlAttributes;
        private WSDLTagNames wsdlTagNames;
        private WSDLValues wsdlAttributeValues;
        /// <summary>
        /// Running counter for numbering nested line structures. CreateFieldNodes resets it to
        /// zero, and each nested list found by CreateLoopNodes increments it, so numbers are unique
        /// within one input or output structure.
        /// </summary>
        private int mintLoopCount;
        /// <summary>
        /// When false, the RunWithSAPCreds element, types, messages and operations are generated;
        /// when true, they are left out and the Windows credential parts may be added instead.
        /// </summary>
        private bool mblnIntegratedLogon;
        /// <summary>
        /// Only matters when integrated logon is on: with it set, the WindowsCredentials element
        /// and WindowsCreds type are both left out.
        /// </summary>
        private bool mblnCertSSO;

        /// <summary>
        /// Local class to define the attributes need in the WSDL.
        /// </summary>
        private class WSDLAttributes
        {
            /// <summary>
            /// Constructor to define the values.
            /// </summary>
            public WSDLAttributes()
            {
                // All members are readonly and assigned only here, so they act as constants for
                // unqualified attribute names; they carry no namespace because WSDL and schema
                // attributes are unqualified.
                Name = "name";
                MinOccurs = "minOccurs";
                MaxOccurs = "maxOccurs";
                Type = "type";
                Value = "value";
            }

            public readonly string Name;
            public readonly string MinOccurs;
            public readonly string MaxOccurs;
            public readonly string Type;
            public readonly string Value;
        }

        /// <summary>
        /// Local class to define the tag names need in the WSDL
        /// </summary>
        private class WSDLTagNames
        {
            /// <summary>
            /// Constructor to define the values
            /// </summary>
            public WSDLTagNames()
            {
                // Local names only; callers combine each with the s namespace (for example s +
                // Element) to make a schema-qualified tag.
                ComplexType = "complexType";
                SimpleType = "simpleType";
                Sequence = "sequence";
                Element = "element";
                All = "all";
                Enumeration = "enumeration";
            }

            public readonly string ComplexType;
            public readonly string SimpleType;
            public readonly string Sequence;
            public readonly string Element;
            public readonly string All;
            public readonly string Enumeration;
        }

        /// <summary>
        /// Local class to define the values used in the WSDL
        /// </summary>
        private class WSDLValues
        {
            /// <summary>
            /// Constructor to define the values
            /// </summary>
            public WSDLValues()
            {
                // The "s:" values are QName strings, not XNames, and depend on the s prefix that
                // CreateWsdlDocument declares on the definitions root.
                Unbounded = "unbounded";
                S_string = "s:string";
                S_boolean = "s:boolean";
            }

            public readonly string Unbounded;
            public readonly string S_string;
            public readonly string S_boolean;
        }

        /// <summary>
        /// Constructor to define the values.
        /// </summary>
        /// <param name="integratedLogon">
        /// Indicates whether SAP logon is integrated with the SQL server logon.
        /// </param>
        /// <param name="certSSO">
        /// Indicates whether SQL server logon integration for SAP logon is in certificate based SSO.
        /// </param>
        public WsdlGenerator(bool integratedLogon, bool certSSO)
        {
            // The two flags are stored before any document is built, and every later builder reads
            // them, so one instance always produces WSDL for one logon configuration.
            mblnIntegratedLogon = integratedLogon;
            mblnCertSSO = certSSO;
            wsdlAttributes = new WSDLAttributes();
            wsdlTagNames = new WSDLTagNames();
            wsdlAttributeValues = new WSDLValues();
        }

        /// <summary>
        /// Construct a WSDL schema from the Uploads and Downloads in a Transaction Recorder script.
        /// </summary>
        /// <param name="pstrServiceName">
        /// The name to use to generate names for the service, 
        /// binding, port type, and operations.
        /// </param>
        /// <param name="pobjUploadFields">
        /// Arraylist containing the information about the Upload fields.
        /// </param>
        /// <param name="pobjDownloadFields">
        /// Arraylist containing the information about the Download fields.
        /// </param>
        /// <param name="plstDocUploads">
        /// List containing the information about the Document Uploads fields.
        /// </param>
        /// <param name="pblnValidationOn">
        /// Indicates whether package validation is on.
        /// </param>
        /// <param name="pblnGenerateAsyncMethods">
        /// Indicates whether needs to generate async wsdl methods.
        /// </param>
        /// <param name="pblnIsBapiScript">
        /// Indicates whether the script is BAPI based.
        /// </param>
        /// <returns>
        /// String representation of the WSDL.
        /// </returns>
        internal string CreateTxrWsdl(string pstrServiceName, ArrayList pobjUploadFields,
            ArrayList pobjDownloadFields, List<FieldInfo> plstDocUploads, bool pblnValidationOn, 
            bool pblnGenerateAsyncMethods, bool pblnIsBapiScript)
        {
            // Stays empty unless the whole build succeeds, so callers receive an empty string
            // rather than a partial WSDL when an exception is caught.
            string wsdlContent = string.Empty;
            XElement types = null;
            XElement xeRunComplexType = null;

            logMessage.Info("Inside a WSDL Structure Creation for TxR");

            // Must run before CreateFieldNodes below, because CreateLoopNodes looks up each
            // field's schema type in the dictionary this fills.
            PopulateTxDataTypes();

            try
            {
                // With validation off this stays null, and LINQ to XML ignores null content, so
                // the Run and RunWithSAPCreds sequences then simply have no Validate element.
                if (pblnValidationOn)
                {
                    xeRunComplexType = new XElement(s + wsdlTagNames.Element,
                         new XAttribute(wsdlAttributes.MinOccurs, "1"),
                         new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                         new XAttribute(wsdlAttributes.Name, "Validate"),
                         new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_boolean));
                }

                // Root schema element; every later type and element is appended as a child, and it
                // becomes the content of wsdl:types in CreateWsdlDocument.
                types = new XElement(s + "schema",
                    new XAttribute("elementFormDefault", "qualified"),
                    new XAttribute("targetNamespace", tns.NamespaceName));

                // The Run request element: one RunParameter of type tns:Input, then the optional
                // Validate element and the Windows credentials element, each of which drops out
                // when null.
                XElement run = new XElement(s + wsdlTagNames.Element, new XAttribute(wsdlAttributes.Name, "Run"),
                                    new XElement(s + wsdlTagNames.ComplexType,
                                        new XElement(s + wsdlTagNames.Sequence,
                                            new XElement(s + wsdlTagNames.Element,
                                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                                    new XAttribute(wsdlAttributes.Name, "RunParameter"),
                                                    new XAttribute(wsdlAttributes.Type, "tns:Input")),
                                            xeRunComplexType, GetWindowsCredsElement())));

                // Run is kept in a variable as well as added, because GenerateRunAsyncTypes later
                // copies its complex type to define RunAsync.
                types.Add(run);

                // A record count is added to the input only for a BAPI script whose download list
                // contains at least one nested list. The && stops the download list being
                // inspected for other scripts, and a null download list here throws and is logged
                // by the catch below.
                bool blnIsBapiScript = pblnIsBapiScript && pobjDownloadFields.OfType<ArrayList>().Count() > 0;
                // Builds the Input structure with LineItems naming and, when document uploads are
                // given, their types; the output uses LineResponses naming and never gets document
                // uploads or a record count.
                XElement inputTypes = CreateFieldNodes(pobjUploadFields, plstDocUploads, true, blnIsBapiScript);
                XElement outputTypes = CreateFieldNodes(pobjDownloadFields, null, false, false);

                // CreateFieldNodes returns its types under a temporary unnamespaced wrapper; only
                // the children are moved into the schema so the wrapper never appears in the WSDL.
                // Because each child already has a parent, LINQ to XML adds a copy.
                foreach (XElement node in inputTypes.Nodes())
                {
                    types.Add(node);
                }

                // Only another reference to the same schema element, so the RunResponse added
                // through it lands in types.
                XElement outputLogField = types;
               

                // RunResponse wraps a single RunResult of type tns:Output, the complex type
                // produced from the download fields just below.
                outputLogField.Add(new XElement(s + wsdlTagNames.Element, new XAttribute(wsdlAttributes.Name, "RunResponse"),
                           new XElement(s + wsdlTagNames.ComplexType,
                                new XElement(s + wsdlTagNames.Sequence,
                                    new XElement(s + wsdlTagNames.Element,
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "RunResult"),
                                        new XAttribute(wsdlAttributes.Type, "tns:Output"))))));


                // The output types follow RunResponse; order within the schema does not affect
                // type resolution, so this only shapes the written document.
                foreach (XElement node in outputTypes.Nodes())
                {
                    types.Add(node);
                }
                // Passes the Validate element as the transaction extras and null for the query
                // extras. The result is null when integrated logon is on, and adding null changes
                // nothing.
                types.Add(GetRunWithSapCredsTypes(xeRunComplexType, null, pblnGenerateAsyncMethods));
                // Adds the WindowsCreds type only in the same case in which GetWindowsCredsElement
                // put a reference to it into Run, so the reference always has a definition.
                types.Add(GetWindowsCredsStructure());
                // The async request types are built only on request, and CreateWsdlDocument uses
                // the same flag to decide on the matching messages and operations.
                if (pblnGenerateAsyncMethods)
                {
                    types.Add(GenerateRunAsyncTypes(run));
                }

                // Wraps the finished schema into the full WSDL, choosing the transaction
                // soapAction URIs.
                XDocument targetDoc = CreateWsdlDocument(types, pstrServiceName, ProductEnum.TRANSACTION,  pblnGenerateAsyncMethods);
                // XDocument.ToString omits the XML declaration, so it is written out first and
                // prefixed by hand.
                wsdlContent = targetDoc.Declaration.ToString() + targetDoc.ToString();

                logMessage.Info("End of WSDL Structure Creation");
            }
            catch (Exception Ex)
            {
                // Only the message is logged and execution falls through to return the empty
                // wsdlContent.
                logMessage.Error(Ex.Message);
            }

            return wsdlContent;
        }

        /// <summary>
        /// Construct a WSDL schema from the Query Parameters and Result fields.
        /// </summary>
        /// <param name="pstrServiceName">
        /// The name to use to generate names for the service, 
        /// binding, port type, and operations.
        /// </param>
        /// <param name="pobjQueryFields">
        /// The generic list of query parameterts.
        /// </param>
        /// <param name="pastrQueryResultFields">
        /// The string array of query result fields.
        /// </param>
        /// <param name="pblnGenerateAsyncMethods">
        /// Indicates whether needs to generate async wsdl methods.
        /// </param>
        /// <returns>
        /// String representation of the WSDL.
        /// </returns>
        internal string CreateQueryWsdl(string pstrServiceName, List<WSFieldDetail> pobjQueryFields, 
            string[] pastrQueryResultFields, bool pblnGenerateAsyncMethods)
        {
            // Same overall flow as the transaction builder, but the Input type is built from query
            // parameter fields with their conditions, and the Output is a fixed LogField plus
            // repeating result rows.
            logMessage.Info("Inside a WSDL Structure Creation for Query");

            string wsdlContent = string.Empty;
            string type = string.Empty;
            string maxOccurs = string.Empty;
            string minOccurs = string.Empty;
            string fieldMinOccurs = string.Empty;
            XElement types = null;
            XElement QueryParameterComplexTypeSecondNode = null;
            XElement run = null;
            QueryUtility queryHelper;
            Dictionary<QSDataTypes, string> queryDataTypes;

            try
            {
                // QueryParameter request element referring to the QueryParameter complex type
                // added near the end. It is placed in Run and later passed to
                // GetRunWithSapCredsTypes, where LINQ to XML copies it because it already has a
                // parent.
                run = new XElement(s + wsdlTagNames.Element,
                                   new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                   new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                   new XAttribute(wsdlAttributes.Name, "QueryParameter"),
                                   new XAttribute(wsdlAttributes.Type, "tns:QueryParameter"));


                // Schema root for the query WSDL, in the same qualified target namespace as the
                // transaction schema.
                types = new XElement(s + "schema",
                        new XAttribute("elementFormDefault", "qualified"),
                        new XAttribute("targetNamespace", tns.NamespaceName));

                // Run for a query carries RunParameter of type tns:Input, then QueryParameter,
                // then the Windows credentials element when that applies.
                XElement runQuery = new XElement(s + wsdlTagNames.Element, new XAttribute(wsdlAttributes.Name, "Run"),
                                                   new XElement(s + wsdlTagNames.ComplexType,
                                                        new XElement(s + wsdlTagNames.Sequence,
                                                                new XElement(s + wsdlTagNames.Element,
                                                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                                                    new XAttribute(wsdlAttributes.Name, "RunParameter"),
                                                                    new XAttribute(wsdlAttributes.Type, "tns:Input"))
                                                                     ,
                                                                     run, GetWindowsCredsElement())));
                types.Add(runQuery);


                //QueryParameter type
                QueryParameterComplexTypeSecondNode = new XElement(s + wsdlTagNames.ComplexType,
                                                                    new XAttribute(wsdlAttributes.Name, "Input"),
                                                                    new XElement(s + wsdlTagNames.Sequence));

                // Input starts with an empty sequence; the loop below appends one element per
                // query field into it through this same reference.
                types.Add(QueryParameterComplexTypeSecondNode);

                //Dynamic Query Parameter field type, e.g Comp_Code_I_EQ..
                type = string.Empty;
                // Reset before the loop, though each of these is reassigned for every field or
                // condition before it is read.
                minOccurs = string.Empty;
                maxOccurs = string.Empty;
                fieldMinOccurs = string.Empty;
                XAttribute isFieldNillable = null;
                XElement QueryParameterEnumNodeType = null;
                XElement ComplexType = null;
                // One helper for the whole loop; it names each condition element and its state is
                // cleared per field below.
                queryHelper = new QueryUtility();
                // A new dictionary per call; types missing from it fall back to s:string below.
                queryDataTypes = GetQueryDataTypes();
                // For each parameter field: an element in Input named after the field description,
                // a {description}_Struct type holding one element per condition, and optionally a
                // {description}_Enum simple type for its lookup values.
                foreach (WSFieldDetail WSField in pobjQueryFields)
                {
                    // TryGetValue sets type to null when the key is missing, which also clears an
                    // _Enum name left by the previous field, so the fallback on the next line
                    // always sees this field's own result.
                    queryDataTypes.TryGetValue(WSField.FieldType, out type);
                    type = type ?? this.wsdlAttributeValues.S_string;
                    ComplexType = null;
                    // With lookup values, the field's values are constrained to an enumeration
                    // whose base is the mapped type; a null or empty list leaves the plain mapped
                    // type.
                    if (WSField.LookUpValues != null && WSField.LookUpValues.Count > 0)
                    {
                        XElement[] LookUpNodes = new XElement[WSField.LookUpValues.Count];
                        for (int i = 0; i < WSField.LookUpValues.Count; i++)
                        {
                            LookUpNodes[i] = new XElement(s + "enumeration",
                                 new XAttribute("value", WSField.LookUpValues[i]));
                        }

                        // The restriction keeps the mapped base type, so for example an Int32
                        // field with values 10 and 20 gets s:int restricted to those two values.
                        ComplexType = new XElement(s + "simpleType",
                            new XAttribute("name", WSField.FieldDescription + "_Enum"),
                            new XElement(s + "restriction",
                                new XAttribute("base", type),
                                LookUpNodes));

                        // The condition elements below then use the enum type, for example
                        // "tns:Comp_Code_Enum" for a description of Comp_Code.
                        type = "tns:" + WSField.FieldDescription + "_Enum";
                    }

                    // Required fields must appear in the request and are not nillable; optional
                    // fields may be omitted or sent as nil.
                    if (WSField.IsRequired == true)
                    {
                        fieldMinOccurs = "1";
                        isFieldNillable = null;
                    }
                    else
                    {
                        fieldMinOccurs = "0";
                        isFieldNillable = new XAttribute("nillable", "true");
                    }

                    //Create the Dynamic Query parameter field, e.g Comp_Code_I_EQ..
                    QueryParameterComplexTypeSecondNode.Element(s + wsdlTagNames.Sequence).Add(
                        new XElement(s + wsdlTagNames.Element,
                            new XAttribute(wsdlAttributes.MinOccurs, fieldMinOccurs),
                            new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                            new XAttribute(wsdlAttributes.Name, WSField.FieldDescription),
                            new XAttribute(wsdlAttributes.Type, "tns:" + WSField.FieldDescription + "_Struct")));


                    // Struct type for this field; its sequence is filled by the condition loop and
                    // then added to the schema.
                    QueryParameterEnumNodeType = new XElement(s + wsdlTagNames.ComplexType,
                            new XAttribute(wsdlAttributes.Name, WSField.FieldDescription + "_Struct"),
                            new XElement(s + wsdlTagNames.Sequence));

                    

                    // Resets the helper's state before this field's conditions are named.
                    queryHelper.ClearDictionary();
                    //Create the individual fields
                    foreach (WSFieldCondition condition in WSField.WSFieldCondition)
                    {
                        // A ValueOccurence of 0 means unbounded; any other value is written as the
                        // upper bound, for example 3 gives maxOccurs 3.
                        maxOccurs = condition.ValueOccurence == 0 ? this.wsdlAttributeValues.Unbounded : condition.ValueOccurence.ToString();

                        // Conditions with ValueOccurence -1 get no element at all.
                        if (condition.ValueOccurence != -1)
                        {
                            // An optional field makes every condition optional. A required field
                            // uses the occurrence count as the minimum as well, so a count of 2
                            // gives min 2 and max 2, while a count of 0 gives minOccurs "0" and
                            // maxOccurs unbounded.
                            if (fieldMinOccurs == "0")
                            {
                                minOccurs = "0";
                            }
                            else
                            {
                                minOccurs = condition.ValueOccurence.ToString();
                            }

                            // The nillable attribute is null for required fields, and null content
                            // is ignored, so only optional fields' conditions become nillable.
                            QueryParameterEnumNodeType.Element(s + wsdlTagNames.Sequence).Add(
                                new XElement(s + wsdlTagNames.Element,
                                    new XAttribute(wsdlAttributes.MinOccurs, minOccurs),
                                    new XAttribute(wsdlAttributes.MaxOccurs, maxOccurs),
                                    new XAttribute(wsdlAttributes.Name, queryHelper.GetUniqueOpName(condition)),
                                    new XAttribute(wsdlAttributes.Type, type),
                                    isFieldNillable));
                        }
                    }
                    // The struct is added even when every condition was skipped, so the field's
                    // _Struct reference in Input always resolves, possibly to an empty sequence.
                    types.Add(QueryParameterEnumNodeType);
                    // ComplexType is null when the field has no lookup values, and adding null
                    // adds nothing.
                    types.Add(ComplexType);
                }

                XElement outputLogField = types;
                // Same RunResponse wrapper as for transactions, pointing at the fixed query Output
                // type defined next.
                outputLogField.Add(new XElement(s + wsdlTagNames.Element, new XAttribute(wsdlAttributes.Name, "RunResponse"),
                           new XElement(s + wsdlTagNames.ComplexType,
                                new XElement(s + wsdlTagNames.Sequence,
                                    new XElement(s + wsdlTagNames.Element,
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "RunResult"),
                                        new XAttribute(wsdlAttributes.Type, "tns:Output"))))));

                //Generate output for static output - Log type
                XElement xeOutputComplexType = new XElement(s + wsdlTagNames.ComplexType,
                                       new XAttribute(wsdlAttributes.Name, "Output"),
                                       new XElement(s + wsdlTagNames.Sequence));

                // Output is built here rather than from field lists: a required LogField string
                // followed by zero or more OutputData rows.
                types.Add(xeOutputComplexType);

                XElement seqQueryComplexType = xeOutputComplexType.Element(s + wsdlTagNames.Sequence);

                // Both elements go into Output's sequence in this order, LogField first.
                seqQueryComplexType.Add(
                    new XElement(s + wsdlTagNames.Element,
                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                        new XAttribute(wsdlAttributes.Name, "LogField"),
                        new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string))
                        ,
                    // Dynamic loop for query results
                        new XElement(s + wsdlTagNames.Element,
                            new XAttribute(wsdlAttributes.MinOccurs, "0"),
                            new XAttribute(wsdlAttributes.MaxOccurs, wsdlAttributeValues.Unbounded),
                            new XAttribute(wsdlAttributes.Name, "OutputData"),
                            new XAttribute(wsdlAttributes.Type, "tns:OutputData_Struct"))

                        );

                //Generate output enum fields
                XElement OutputFields = new XElement(s + wsdlTagNames.ComplexType,
                                       new XAttribute(wsdlAttributes.Name, "OutputData_Struct"),
                                       new XElement(s + wsdlTagNames.All));

                // OutputData_Struct uses xs:all, so its result columns may appear in any order,
                // each exactly once.
                types.Add(OutputFields);

                // Each result field name becomes a required string element; a null array throws
                // here and the catch returns an empty string.
                foreach (string strQueryResultfield in pastrQueryResultFields)
                {
                    OutputFields.Element(s + wsdlTagNames.All).Add(
                        new XElement(s + wsdlTagNames.Element,
                            new XAttribute(wsdlAttributes.MinOccurs, "1"),
                            new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                            new XAttribute(wsdlAttributes.Name, strQueryResultfield),
                            new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string)));

                }


                // Query extras are passed in the second argument so the QueryParameter element is
                // copied into RunWithSAPCreds after SAPCredentials; nothing is added under
                // integrated logon.
                types.Add(GetRunWithSapCredsTypes(null, run, pblnGenerateAsyncMethods));
                // Added under the same condition as the reference placed in Run. The
                // QueryParameter type added next defines the optional nillable RecordCount and
                // GetRecordsCountOnly that the QueryParameter element refers to.
                types.Add(GetWindowsCredsStructure());


                //Add the QueryRecordCountType
                types.Add(new XElement(s + wsdlTagNames.ComplexType,
                                         new XAttribute(wsdlAttributes.Name, "QueryParameter"),
                                         new XElement(s + wsdlTagNames.Sequence,
                                                new XElement(s + wsdlTagNames.Element,
                                                                 new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                                                 new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                                                 new XAttribute(wsdlAttributes.Name, "RecordCount"),
                                                                 new XAttribute(wsdlAttributes.Type, "s:int"),
                                                                 new XAttribute("nillable", "true")),
                                                new XElement(s + wsdlTagNames.Element,
                                                                 new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                                                 new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                                                 new XAttribute(wsdlAttributes.Name, "GetRecordsCountOnly"),
                                                                 new XAttribute(wsdlAttributes.Type, this.wsdlAttributeValues.S_boolean)))));
                // RunAsync copies Run's complex type, so the async request carries the same
                // QueryParameter and credential parts as Run.
                if (pblnGenerateAsyncMethods)
                {
                    types.Add(GenerateRunAsyncTypes(runQuery));
                }

                // Same wrapping as for transactions, choosing the query service soapAction URIs.
                XDocument targetDoc = CreateWsdlDocument(types, pstrServiceName, ProductEnum.QUERY, pblnGenerateAsyncMethods);
                wsdlContent = targetDoc.Declaration.ToString() + targetDoc.ToString();
            }
            catch (Exception Ex)
            {
                // Unlike the transaction builder, the exception object is passed to the logger as
                // well as a fixed message.
                logMessage.Error("Exception while creating WSDL for Query.", Ex);
            }
            // Logged on both success and failure, since it sits after the catch.
            logMessage.Info("End of WSDL Structure Creation");
            return wsdlContent;
        }

        /// <summary>
        /// Create a Dictionary with supported QSDataTypes for WSDL.
        /// </summary>
        /// <returns>
        /// A generic dictionary with supported conditions.
        /// </returns>
        private Dictionary<QSDataTypes, string> GetQueryDataTypes()
        {
            // Each query data type maps to an XML Schema built-in type; Bool to s:boolean, Int32
            // to s:int, and so on.
            Dictionary<QSDataTypes, string> queryDataTypes = new Dictionary<QSDataTypes, string>();
            queryDataTypes.Add(QSDataTypes.Bool, "s:boolean");
            queryDataTypes.Add(QSDataTypes.Byte, "s:unsignedByte");
            queryDataTypes.Add(QSDataTypes.Date, "s:date");
            queryDataTypes.Add(QSDataTypes.Decimal, "s:decimal");
            queryDataTypes.Add(QSDataTypes.Double, "s:double");
            queryDataTypes.Add(QSDataTypes.Int32, "s:int");
            queryDataTypes.Add(QSDataTypes.String, "s:string");
            // The engine has no separate text type; a field without a type is sent as a string.
            queryDataTypes.Add(QSDataTypes.None, "s:string");
            // Types not added here are absent from the dictionary, and CreateQueryWsdl then falls
            // back to s:string.
            queryDataTypes.Add(QSDataTypes.Time, "s:time");
            return queryDataTypes;
        }

        /// <summary>
        /// Populate the dictionary with supported FieldDataType for WSDL.
        /// </summary>
        private void PopulateTxDataTypes()
        {
            // Rebuilt on every call so repeated transaction builds start from a fresh map rather
            // than failing on duplicate keys.
            mobjTxDataTypes = new Dictionary<FieldDataType, string>();
            // INT maps to the 16-bit s:short, while TYPED_TABLE_NUM maps to the 32-bit s:int.
            mobjTxDataTypes.Add(FieldDataType.INT, "s:short");
            mobjTxDataTypes.Add(FieldDataType.TYPED_TABLE_NUM, "s:int");
            mobjTxDataTypes.Add(FieldDataType.UCHAR, "s:unsignedByte");
            mobjTxDataTypes.Add(FieldDataType.STRING, "s:string");
            mobjTxDataTypes.Add(FieldDataType.TYPED_TABLE_CURRENCY, "s:decimal");
            mobjTxDataTypes.Add(FieldDataType.DOUBLE, "s:double");
            mobjTxDataTypes.Add(FieldDataType.TYPED_TABLE_DATE, "s:date");
            mobjTxDataTypes.Add(FieldDataType.TYPED_TABLE_TIME, "s:time");
            // MEMO fields are typed as base64Binary; any field type not listed here falls back to
            // s:string in CreateLoopNodes.
            mobjTxDataTypes.Add(FieldDataType.MEMO, "s:base64Binary");
        }

        /// <summary>
        /// Get the body of the WSDL document.
        /// </summary>
        /// <param name="pobjFieldElements">Generated types for the WSDL</param>
        /// <param name="pstrServiceName">Name of the service</param>
        /// <param name="penuPublishOption">Query call or Transaction Call</param> 
        /// <param name="pblnGenerateAsyncMethods">
        /// Indicates whether needs to generate async wsdl methods.
        /// </param>
        /// <returns>
        /// Xdocument consisting of all details of wsdl.
        /// </returns>
        private XDocument CreateWsdlDocument(XElement pobjFieldElements, string pstrServiceName,
            ProductEnum penuPublishOption, bool pblnGenerateAsyncMethods)
        {
            // Clean up WSDL name to make sure it obeys some encoding rules. Special
            // cases like transaction names with spaces cause the web reference to fail.
            string encodedServiceName = HttpUtility.UrlEncode(pstrServiceName, System.Text.Encoding.UTF8);

            // get local namespace assignments
            XNamespace soap = "http://schemas.xmlsoap.org/wsdl/soap/";
            // Standalone "yes" declaration; the caller later writes it out by hand because
            // XDocument.ToString does not include it.
            XDocument wsdlDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));

            // Stays empty if penuPublishOption matches neither branch below, though only the two
            // enum values exist.
            string runSoapAction = "";
            string runWithSAPCredsSoapAction = "";
            XElement types = null;
            List<XElement> messages = null;
            XElement portType = null;
            XElement binding = null;
            XElement service = null;

            // The encoded name is used only inside the soapAction URIs; the raw service name is
            // used for the service and definitions names. HttpUtility.UrlEncode turns a space into
            // '+', so "Create Order" appears as Process(Create+Order).
            if (penuPublishOption == ProductEnum.TRANSACTION)
            {
                runSoapAction = "http://talberen.com/server/ITransactionService/Process(" + encodedServiceName + ")";
                runWithSAPCredsSoapAction = "http://talberen.com/server/ITransactionService/ProcessAsync(" + encodedServiceName + ")";
            }
            else if (penuPublishOption == ProductEnum.QUERY)
            {
                runSoapAction = "http://talberen.com/server/IQueryService/Process(" + encodedServiceName + ")";
                runWithSAPCredsSoapAction = "http://talberen.com/server/IQueryService/ProcessAsync(" + encodedServiceName + ")";
            }

            // The schema built by the caller becomes the only content of wsdl:types.
            types = new XElement(wsdl + "types", pobjFieldElements);

            messages = new List<XElement>();
            
            // Each message has a single "parameters" part pointing at a schema element, the
            // document/literal wrapped style; RunSoapIn and RunSoapOut are always present.
            messages.Add(new XElement(wsdl + "message", 
                    new XAttribute(wsdlAttributes.Name, "RunSoapIn"),
                    new XElement(wsdl + "part", 
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:Run"))));

            messages.Add(new XElement(wsdl + "message", 
                    new XAttribute(wsdlAttributes.Name, "RunSoapOut"),
                    new XElement(wsdl + "part", 
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:RunResponse"))));

            // The port type always has Run; the logon and async branches below append more
            // operations to this same element.
            portType = new XElement(wsdl + "portType",
                        new XAttribute(wsdlAttributes.Name, "ServiceSoap"),
                            new XElement(wsdl + "operation", 
                                new XAttribute(wsdlAttributes.Name, "Run"),
                                    new XElement(wsdl + "input", 
                                        new XAttribute("message", "tns:RunSoapIn")),
                                    new XElement(wsdl + "output", 
                                        new XAttribute("message", "tns:RunSoapOut"))));

            // A document-style binding over HTTP with literal bodies; every operation added later
            // repeats the same literal input and output.
            binding = new XElement(wsdl + "binding",
                        new XAttribute(wsdlAttributes.Name, "ServiceSoap"),
                        new XAttribute(wsdlAttributes.Type, "tns:ServiceSoap"),
                        new XElement(soap + "binding", 
                            new XAttribute("style", "document"),
                            new XAttribute("transport", "http://schemas.xmlsoap.org/soap/http")),
                        new XElement(wsdl + "operation", 
                            new XAttribute(wsdlAttributes.Name, "Run"),
                            new XElement(soap + "operation",
                                new XAttribute("soapAction", runSoapAction),
                                new XAttribute("style", "document")),
                            new XElement(wsdl + "input", 
                                new XElement(soap + "body", 
                                    new XAttribute("use", "literal"))),
                            new XElement(wsdl + "output", 
                                new XElement(soap + "body", 
                                    new XAttribute("use", "literal")))));

            // Mirrors GetRunWithSapCredsTypes, which adds the RunWithSAPCreds schema elements
            // under the same condition, so these message parts resolve.
            if (!mblnIntegratedLogon)
            {
                messages.Add(new XElement(wsdl + "message", 
                        new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsSoapIn"),new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:RunWithSAPCreds"))));

                messages.Add(new XElement(wsdl + "message",
                        new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsSoapOut"), new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:RunWithSAPCredsResponse"))));

                portType.Add(new XElement(wsdl + "operation", 
                                new XAttribute(wsdlAttributes.Name, "RunWithSAPCreds"),
                                new XElement(wsdl + "input",
                                    new XAttribute("message", "tns:RunWithSAPCredsSoapIn")),
                                new XElement(wsdl + "output",
                                    new XAttribute("message", "tns:RunWithSAPCredsSoapOut"))));

                // This operation's binding uses runSoapAction, the same soapAction as Run.
                binding.Add(new XElement(wsdl + "operation", 
                                new XAttribute(wsdlAttributes.Name, "RunWithSAPCreds"),
                                new XElement(soap + "operation",
                                    new XAttribute("soapAction", runSoapAction),
                                    new XAttribute("style", "document")),
                                new XElement(wsdl + "input", 
                                    new XElement(soap + "body", 
                                        new XAttribute("use", "literal"))),
                                new XElement(wsdl + "output", 
                                    new XElement(soap + "body", 
                                        new XAttribute("use", "literal")))));

                // RunWithSAPCredsAsync exists only when both SAP credential operations and async
                // methods are enabled; its binding uses the ProcessAsync soapAction.
                if (pblnGenerateAsyncMethods == true)
                {
                    messages.Add(new XElement(wsdl + "message", 
                            new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsyncSoapIn"), 
                            new XElement(wsdl + "part", 
                               new XAttribute(wsdlAttributes.Name, "parameters"),
                               new XAttribute(wsdlTagNames.Element, "tns:RunWithSAPCredsAsync"))));

                    messages.Add(new XElement(wsdl + "message", 
                            new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsyncSoapOut"), 
                            new XElement(wsdl + "part", 
                                new XAttribute(wsdlAttributes.Name, "parameters"),
                                new XAttribute(wsdlTagNames.Element, "tns:RunWithSAPCredsAsyncResponse"))));

                    portType.Add(new XElement(wsdl + "operation", 
                                    new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsync"),
                                    new XElement(wsdl + "input",
                                        new XAttribute("message", "tns:RunWithSAPCredsAsyncSoapIn")),
                                    new XElement(wsdl + "output",
                                        new XAttribute("message", "tns:RunWithSAPCredsAsyncSoapOut"))));
                    
                    binding.Add(new XElement(wsdl + "operation", 
                                    new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsync"),
                                    new XElement(soap + "operation",
                                        new XAttribute("soapAction", runWithSAPCredsSoapAction),
                                        new XAttribute("style", "document")),
                                    new XElement(wsdl + "input", 
                                        new XElement(soap + "body", 
                                            new XAttribute("use", "literal"))),
                                    new XElement(wsdl + "output", 
                                        new XElement(soap + "body", 
                                            new XAttribute("use", "literal")))));
                }
            }

            // Async operations depend only on the flag, not on logon mode; their element
            // declarations come from GenerateRunAsyncTypes, which the callers add under the same
            // flag.
            if (pblnGenerateAsyncMethods == true)
            {
                messages.Add(new XElement(wsdl + "message",
                        new XAttribute(wsdlAttributes.Name, "RunAsyncSoapIn"), 
                        new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:RunAsync"))));

                messages.Add(new XElement(wsdl + "message",
                        new XAttribute(wsdlAttributes.Name, "RunAsyncSoapOut"),
                        new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:RunAsyncResponse"))));

                messages.Add(new XElement(wsdl + "message",
                        new XAttribute(wsdlAttributes.Name, "GetRequestStatusSoapIn"),
                        new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:GetRequestStatus"))));

                messages.Add(new XElement(wsdl + "message",
                        new XAttribute(wsdlAttributes.Name, "GetRequestStatusSoapOut"),
                        new XElement(wsdl + "part",
                            new XAttribute(wsdlAttributes.Name, "parameters"),
                            new XAttribute(wsdlTagNames.Element, "tns:GetRequestStatusResponse"))));

                portType.Add(new XElement(wsdl + "operation", 
                               new XAttribute(wsdlAttributes.Name, "RunAsync"),
                               new XElement(wsdl + "input",
                                   new XAttribute("message", "tns:RunAsyncSoapIn")),
                               new XElement(wsdl + "output",
                                   new XAttribute("message", "tns:RunAsyncSoapOut"))));

                portType.Add(new XElement(wsdl + "operation", 
                               new XAttribute(wsdlAttributes.Name, "GetRequestStatus"),
                               new XElement(wsdl + "input",
                                   new XAttribute("message", "tns:GetRequestStatusSoapIn")),
                               new XElement(wsdl + "output",
                                   new XAttribute("message", "tns:GetRequestStatusSoapOut"))));

                // RunAsync uses the same ProcessAsync soapAction as RunWithSAPCredsAsync.
                binding.Add(new XElement(wsdl + "operation", 
                                new XAttribute(wsdlAttributes.Name, "RunAsync"),
                                new XElement(soap + "operation",
                                    new XAttribute("soapAction", runWithSAPCredsSoapAction),
                                    new XAttribute("style", "document")),
                                new XElement(wsdl + "input", 
                                    new XElement(soap + "body", 
                                        new XAttribute("use", "literal"))),
                                new XElement(wsdl + "output", 
                                    new XElement(soap + "body", 
                                        new XAttribute("use", "literal")))));
                
                // GetRequestStatus has a fixed soapAction that does not include the service name.
                binding.Add(new XElement(wsdl + "operation",
                                new XAttribute(wsdlAttributes.Name, "GetRequestStatus"),
                                    new XElement(soap + "operation",
                                        new XAttribute("soapAction", "http://talberen.com/server/GetRequestStatus"),
                                        new XAttribute("style", "document")),
                                    new XElement(wsdl + "input", 
                                        new XElement(soap + "body", 
                                            new XAttribute("use", "literal"))),
                                    new XElement(wsdl + "output", 
                                        new XElement(soap + "body", 
                                            new XAttribute("use", "literal")))));
            }

            // The service name is the raw service name plus "Service", with one port bound to the
            // ServiceSoap binding.
            service = new XElement(wsdl + "service", 
                        new XAttribute(wsdlAttributes.Name, pstrServiceName + "Service"),
                        new XElement(wsdl + "port", 
                            new XAttribute(wsdlAttributes.Name, "ServiceSoap"),
                            new XAttribute("binding", "tns:ServiceSoap"),
                            new XElement(soap + "address", 
                                new XAttribute("location", "{WinshutleServer_DeploymentPath}/basic"))));

            // initialize our root element with target namespace declarations
            wsdlDoc.Add(new XElement(wsdl + "definitions",
                new XAttribute(wsdlAttributes.Name, pstrServiceName),
                new XAttribute("targetNamespace", tns.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "soap", soap.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tns", tns.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "wsdl", wsdl.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "s", s.NamespaceName),
                types,
                messages.ToArray(),
                portType,
                binding,
                service));

            // The root declares the soap, tns, wsdl and s prefixes so that every QName string used
            // in type, element, message and binding attributes resolves in the written document.
            return wsdlDoc;
        }

        /// <summary>
        /// Gets the xml element for the runWithSap credentials methods.
        /// </summary>
        /// <param name="pTransactionElements">Takes transaction elements.</param>
        /// <param name="pQueryElements">Takes query elements.</param>
        /// <param name="pblnGenerateAsyncMethods">
        /// Indicates whether needs to generate async wsdl methods.
        /// </param>
        /// <returns>
        /// List of XElement of the runWithSap methods.
        /// </returns>
        private List<XElement> GetRunWithSapCredsTypes(XElement pTransactionElements, XElement pQueryElements,
            bool pblnGenerateAsyncMethods)
        {
            // Returns null under integrated logon; callers pass the result straight to Add, which
            // ignores null.
            List<XElement> run = null;
            if (!mblnIntegratedLogon)
            {
                run = new List<XElement>();
                // RunWithSAPCreds takes the same RunParameter as Run plus required SAPCredentials;
                // the optional extras come after, and whichever one is null drops out.
                run.Add((new XElement(s + wsdlTagNames.Element, 
                            new XAttribute(wsdlAttributes.Name, "RunWithSAPCreds"),
                            new XElement(s + wsdlTagNames.ComplexType, 
                                new XElement(s + wsdlTagNames.Sequence, 
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "RunParameter"),
                                        new XAttribute(wsdlAttributes.Type, "tns:Input")),
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "SAPCredentials"),
                                        new XAttribute(wsdlAttributes.Type, "tns:SAPCreds")),
                                    pTransactionElements,
                                    pQueryElements)))));

                // SAPCreds holds a required user and password, both strings.
                run.Add(new XElement(s + wsdlTagNames.ComplexType, 
                            new XAttribute(wsdlAttributes.Name, "SAPCreds"),
                            new XElement(s + wsdlTagNames.Sequence, 
                                new XElement(s + wsdlTagNames.Element, 
                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                    new XAttribute(wsdlAttributes.Name, "SAPUser"),
                                    new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string)),
                                new XElement(s + wsdlTagNames.Element, 
                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                    new XAttribute(wsdlAttributes.Name, "SAPPassword"),
                                    new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string)))));

                // The response matches RunResponse: a single RunResult of type tns:Output.
                run.Add(new XElement(s + wsdlTagNames.Element, 
                            new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsResponse"),
                            new XElement(s + wsdlTagNames.ComplexType, 
                                new XElement(s + wsdlTagNames.Sequence, 
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "RunResult"),
                                        new XAttribute(wsdlAttributes.Type, "tns:Output"))))));

                // Only when async is requested; CreateWsdlDocument adds the matching messages
                // under the same two conditions.
                if (pblnGenerateAsyncMethods == true)
                {
                    // Reuses the request type of RunWithSAPCreds at index 0; since that complex
                    // type already has a parent, LINQ to XML adds a copy, so both requests have
                    // identical content.
                    run.Add(new XElement(s + wsdlTagNames.Element, 
                                new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsync"), 
                                run[0].Element(s + wsdlTagNames.ComplexType)));
                    // Here SessionId has minOccurs 0, whereas RunAsyncResponse in
                    // GenerateRunAsyncTypes declares it with minOccurs 1.
                    run.Add(new XElement(s + wsdlTagNames.Element, 
                                new XAttribute(wsdlAttributes.Name, "RunWithSAPCredsAsyncResponse"),
                                new XElement(s + wsdlTagNames.ComplexType, 
                                    new XElement(s + wsdlTagNames.Sequence, 
                                        new XElement(s + wsdlTagNames.Element, 
                                            new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                            new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                            new XAttribute(wsdlAttributes.Name, "SessionId"),
                                            new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string))))));
                }
            }

            // Callers add the list as one item of content, which LINQ to XML expands into its
            // elements in order.
            return run;
        }

        /// <summary>
        /// Gets windowscreds xml element.
        /// </summary>
        /// <returns>
        /// An xml element for int-based logon as windows service.
        /// </returns>
        private XElement GetWindowsCredsElement()
        {
            XElement run = null;
            // Windows credentials are asked for only under integrated logon without certificate
            // SSO; GetWindowsCredsStructure uses the identical test so reference and type appear
            // together.
            if (mblnIntegratedLogon && !mblnCertSSO)
            {
                run = new XElement(s + wsdlTagNames.Element,
                                   new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                   new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                   new XAttribute(wsdlAttributes.Name, "WindowsCredentials"),
                                   new XAttribute(wsdlAttributes.Type, "tns:WindowsCreds"));
            }

            return run;
        }

        /// <summary>
        /// Gets windows credentials.
        /// </summary>
        /// <returns>
        /// An xml element for the Windows credential structure used by the runWithSap method.
        /// </returns>
        private XElement GetWindowsCredsStructure()
        {
            XElement run = null;
            // Null in every other logon mode, matching the missing WindowsCredentials element.
            if (mblnIntegratedLogon && !mblnCertSSO)
            {
                run = new XElement(s + wsdlTagNames.ComplexType, 
                            new XAttribute(wsdlAttributes.Name, "WindowsCreds"), 
                            new XElement(s + wsdlTagNames.Sequence, 
                                new XElement(s + wsdlTagNames.Element, 
                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                    new XAttribute(wsdlAttributes.Name, "WindowsUserName"),
                                    new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string)),
                                new XElement(s + wsdlTagNames.Element, 
                                    new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                    new XAttribute(wsdlAttributes.Name, "WindowsPassword"),
                                    new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string))));
            }

            return run;
        }

        /// <summary>
        /// Gets the run types for asynchronous calls.
        /// </summary>
        /// <param name="xeRunType">Takes xelement run type.</param>
        /// <returns>
        /// Returns the list of xml elements required.
        /// </returns>
        private List<XElement> GenerateRunAsyncTypes(XElement xeRunType)
        {
            // Builds the schema side of the async operations; CreateWsdlDocument adds the matching
            // messages and operations under the same flag.
            List<XElement> nodeList = new List<XElement>();

            // The caller's Run complex type already has a parent, so this adds a copy, and
            // RunAsync takes exactly the same parameters as Run.
            nodeList.Add(new XElement(s + wsdlTagNames.Element,
                new XAttribute(wsdlAttributes.Name, "RunAsync"), xeRunType.Element(s + wsdlTagNames.ComplexType)));
            // RunAsync returns a required session identifier string instead of the result.
            nodeList.Add(new XElement(s + wsdlTagNames.Element, 
                            new XAttribute(wsdlAttributes.Name, "RunAsyncResponse"),
                            new XElement(s + wsdlTagNames.ComplexType, 
                                new XElement(s + wsdlTagNames.Sequence, 
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "SessionId"),
                                        new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string))))));

            // GetRequestStatus takes the session identifier returned by RunAsync.
            nodeList.Add(new XElement(s + wsdlTagNames.Element, 
                            new XAttribute(wsdlAttributes.Name, "GetRequestStatus"),
                            new XElement(s + wsdlTagNames.ComplexType, 
                                new XElement(s + wsdlTagNames.Sequence, 
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "SessionId"),
                                        new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string))))));

            // The status response always carries the status; ErrorMessage and the RunResult output
            // are optional.
            nodeList.Add(new XElement(s + wsdlTagNames.Element, 
                            new XAttribute(wsdlAttributes.Name, "GetRequestStatusResponse"),
                            new XElement(s + wsdlTagNames.ComplexType, 
                                new XElement(s + wsdlTagNames.Sequence, 
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "GetRequestStatusResult"),
                                        new XAttribute(wsdlAttributes.Type, "tns:RequestStatus")),
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "ErrorMessage"),
                                        new XAttribute(wsdlAttributes.Type, wsdlAttributeValues.S_string)),
                                    new XElement(s + wsdlTagNames.Element, 
                                        new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                        new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                        new XAttribute(wsdlAttributes.Name, "RunResult"),
                                        new XAttribute(wsdlAttributes.Type, "tns:Output"))))));

            // RequestStatus is a string restricted to three values: RequestPending,
            // RequestCompleted and RequestCompletedWithError.
            nodeList.Add(new XElement(s + wsdlTagNames.SimpleType, 
                            new XAttribute(wsdlAttributes.Name, "RequestStatus"),
                                new XElement(s + "restriction", 
                                    new XAttribute("base", wsdlAttributeValues.S_string),
                                    new XElement(s + wsdlTagNames.Enumeration, 
                                        new XAttribute(wsdlAttributes.Value, "RequestPending")),
                                    new XElement(s + wsdlTagNames.Enumeration, 
                                        new XAttribute(wsdlAttributes.Value, "RequestCompleted")),
                                    new XElement(s + wsdlTagNames.Enumeration, 
                                        new XAttribute(wsdlAttributes.Value, "RequestCompletedWithError")))));

            return nodeList;
        }

        /// <summary>
        /// Construct a WSDL schema from field names and data types.
        /// </summary>
        /// <param name="pobjFieldList">
        /// ArrayList containing field names and data types.
        /// </param>
        /// <param name="plstDocUpload">
        /// List containing the information about the Document Uploads fields.
        /// </param>
        /// <param name="pblnInput">
        /// Flag indicating whether the fields are for input or output.
        /// </param>
        /// <param name="pblnCreateRecordCount">
        /// Flag indicating whether Record Count field needs to be created in the output.
        /// </param>
        /// <returns>
        /// The schema as an XElement.
        /// </returns>
        private XElement CreateFieldNodes(ArrayList pobjFieldList, 
            List<FieldInfo> plstDocUpload, bool pblnInput, bool pblnCreateRecordCount)
        {
            XElement rootNode = null;
            XElement complexType = null;
            string strNodeName = string.Empty;
            // Reset so numbering restarts at 1 for each structure; the input gets LineItems1 and
            // onward, and the output gets LineResponses1 and onward.
            mintLoopCount = 0;
            
            // Temporary unnamespaced container; callers copy only its children into the schema.
            rootNode = new XElement("root");

            // The flag chooses both the top-level type name, Input or Output, and the stem for
            // nested line names.
            if (pblnInput == true)
            {
                strNodeName = "LineItems";

                // Create the root node and start the structure.
                complexType = new XElement(s + wsdlTagNames.ComplexType, new XAttribute(wsdlAttributes.Name, "Input"),
                                new XElement(s + wsdlTagNames.Sequence));
            }
            else
            {
                strNodeName = "LineResponses";

                // Create the root node and start the structure.
                complexType = new XElement(s + wsdlTagNames.ComplexType, new XAttribute(wsdlAttributes.Name, "Output"),
                                new XElement(s + wsdlTagNames.Sequence));
            }


            // The top-level type is added first, so its sequence exists when CreateLoopNodes reads
            // its first child.
            rootNode.Add(complexType);

            // Create all the loop structures
            CreateLoopNodes(pobjFieldList, rootNode, complexType, strNodeName);

            if (pblnCreateRecordCount)
            {

                //add the record count for each return set
                XElement seq = (XElement)complexType.FirstNode;
                // The seq variable is the sequence, as the complex type's only child. RecordCount
                // follows all fields and line elements and is optional and nillable.
                seq.Add(new XElement(s + wsdlTagNames.Element,
                                     new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                     new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                     new XAttribute(wsdlAttributes.Name, "RecordCount"),
                                     new XAttribute(wsdlAttributes.Type, "s:int"),
                                     new XAttribute("nillable", "true")));
            }

            // A null list leaves out document uploads entirely; an empty list still produces
            // DocumentUploadList and empty upload types.
            if (plstDocUpload != null)
            {

                // DocumentUploadList is appended last to the top-level sequence, after any
                // RecordCount.
                complexType.Element(s + wsdlTagNames.Sequence).Add(new XElement(s + wsdlTagNames.Element,
                                    new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                    new XAttribute(wsdlAttributes.Name, "DocumentUploadList"),
                                    new XAttribute(wsdlAttributes.Type, "tns:ArrayOfDocumentUpload")));

                // ArrayOfDocumentUpload wraps zero or more nillable DocumentUpload items.
                rootNode.Add(new XElement(s + wsdlTagNames.ComplexType, new XAttribute(wsdlAttributes.Name, "ArrayOfDocumentUpload"),
                                        new XElement(s + wsdlTagNames.Sequence, new XElement(s + wsdlTagNames.Element,
                                          new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                          new XAttribute(wsdlAttributes.MaxOccurs, wsdlAttributeValues.Unbounded),
                                          new XAttribute(wsdlAttributes.Name, "DocumentUpload"),
                                          new XAttribute(wsdlAttributes.Type, "tns:DocumentUpload"),
                                          new XAttribute("nillable", "true")))));
                // Create the root node and start the structure.
                complexType = new XElement(s + wsdlTagNames.ComplexType, new XAttribute(wsdlAttributes.Name, "DocumentUpload"),
                                new XElement(s + wsdlTagNames.Sequence));

                // complexType now points to the DocumentUpload type; the following CreateLoopNodes
                // call fills its sequence with one element per upload field. The list holds only
                // field entries, so no nested lines are created and the counter is not advanced.
                rootNode.Add(complexType);

                // Create all the loop structures
                CreateLoopNodes(new ArrayList(plstDocUpload), rootNode, complexType, strNodeName);

            }

            // Returns the wrapper with the top-level type first, then the line, enum and upload
            // types in the order they were added.
            return rootNode;
        }

        /// <summary>
        /// Create the xml element tags.
        /// </summary>
        /// <param name="pobjFieldList">
        /// ArrayList containing either field name & data type combination or another list.
        /// </param>
        /// <param name="pobjRoot">
        /// Root node for that particular sub-tree.
        /// </param>
        /// <param name="pobjComplex">
        /// Element into which to place the newly formed sub-tree.
        /// </param>
        /// <param name="pstrNodeName">
        /// Name to assign if an element is created.
        /// </param>
        private void CreateLoopNodes(ArrayList pobjFieldList, XElement pobjRoot, XElement pobjComplex, string pstrNodeName)
        {
            XElement xeComplexSequence = null;
            XElement xeComplexDummy = null;
            XAttribute xaNillable = null;

            FieldInfo field = null;
            string strType = string.Empty;

            // Holds the sequence of the type passed in; later entries of this list keep going into
            // it even after pobjComplex is replaced for a nested list below.
            xeComplexSequence = (XElement)pobjComplex.FirstNode;

            // Entries that are neither field info nor nested lists are skipped.
            foreach (object entry in pobjFieldList)
            {
                if (entry is FieldInfo)
                {
                    field = entry as FieldInfo;

                    // TryGetValue sets strType to null on a miss, which also clears an enum name
                    // from the previous field before the fallback.
                    mobjTxDataTypes.TryGetValue(field.FieldDataType, out strType);
                    strType = strType ?? wsdlAttributeValues.S_string;

                    // A non-empty list of values gives the field its own {Name}_Enum simple type.
                    if (!string.IsNullOrEmpty(field.XmlListofValues))
                    {
                        string enumName = field.Name + "_Enum";

                        try
                        {
                            // The enum base is always s:string, whatever the field's mapped type.
                            XElement restrictionNode = new XElement(s + "restriction",
                                                new XAttribute("base", wsdlAttributeValues.S_string));

                            // Parses the stored values as XML. Malformed text throws and lands in
                            // the catch, where the field keeps its mapped type.
                            XElement lovNode = XElement.Parse(field.XmlListofValues);
                            // The first child node is removed before the values are read, so it
                            // never becomes an enumeration value; an element with no child nodes
                            // throws here and the field keeps its plain type.
                            lovNode.FirstNode.Remove();
                            // Each remaining child element must have an FVal child; if one lacks
                            // it, the exception stops the loop before the simple type is added, so
                            // no partial enum is written.
                            foreach (XElement lovValue in lovNode.Elements())
                            {
                                restrictionNode.Add(new XElement(s + wsdlTagNames.Enumeration,
                                                        new XAttribute("value", lovValue.Element("FVal").Value)));
                            }

                            // Enum types go to the subtree root, next to the line types, not
                            // inside the sequence.
                            pobjRoot.Add(new XElement(s + wsdlTagNames.SimpleType,
                                                new XAttribute(wsdlAttributes.Name, enumName),
                                                restrictionNode));

                            // Reached only when the simple type was added, so the reference always
                            // resolves.
                            strType = "tns:" + enumName;
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and the field is still written with its mapped
                            // type.
                            logMessage.Error("Error while creating enum element for transaction.", ex);
                        }
                    }

                    // Cleared per field so a nillable attribute from an earlier date field is not
                    // carried over.
                    xaNillable = null;
                    // Only date fields are nillable; every other field is required and
                    // non-nillable.
                    if (field.FieldDataType == FieldDataType.TYPED_TABLE_DATE)
                    {
                        xaNillable = new XAttribute("nillable", "true");
                    }

                    // Both names point to the same sequence, so the field is added to the sequence
                    // of the list being walked.
                    xeComplexDummy = xeComplexSequence;

                    // Create the new node based on the pieces from the fieldInfo.
                    xeComplexDummy.Add(new XElement(s + wsdlTagNames.Element,
                                             new XAttribute(wsdlAttributes.MinOccurs, "1"),
                                             new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                             new XAttribute(wsdlAttributes.Name, field.Name),
                                             new XAttribute(wsdlAttributes.Type, strType),
                                             xaNillable));
                }
                else if (entry is ArrayList)
                {
                    // The counter is shared across recursion and numbered depth-first. For [f, [g,
                    // [h]], [k]] with stem LineItems, g's list becomes LineItems1, h's LineItems2
                    // and k's LineItems3.
                    mintLoopCount++;

                    //Add Element with Max occurance Unbounded 
                    xeComplexSequence.Add(new XElement(s + wsdlTagNames.Element,
                                             new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                             new XAttribute(wsdlAttributes.MaxOccurs, "1"),
                                             new XAttribute(wsdlAttributes.Name, pstrNodeName + mintLoopCount),
                                             new XAttribute(wsdlAttributes.Type, "tns:ArrayOf" + pstrNodeName + mintLoopCount)));


                  
                    //Creating ComplexType LineItems1 inside ArrayOfLineItems1
                    pobjRoot.Add(new XElement(s + wsdlTagNames.ComplexType,
                                  new XAttribute(wsdlAttributes.Name, "ArrayOf" + pstrNodeName + mintLoopCount),
                                  new XElement(s + wsdlTagNames.Sequence, new XElement(s + wsdlTagNames.Element,
                                    new XAttribute(wsdlAttributes.MinOccurs, "0"),
                                    new XAttribute(wsdlAttributes.MaxOccurs, wsdlAttributeValues.Unbounded),
                                    new XAttribute(wsdlAttributes.Name, pstrNodeName + mintLoopCount),
                                    new XAttribute(wsdlAttributes.Type, "tns:" + pstrNodeName + mintLoopCount)))));

                    // Create the root node and start the structure.
                    pobjComplex = new XElement(s + wsdlTagNames.ComplexType, 
                            new XAttribute(wsdlAttributes.Name, pstrNodeName + mintLoopCount), new XElement(s + "sequence"));

                    // Each nested list adds three things: a LineItems{n} element of type
                    // ArrayOfLineItems{n} in the current sequence, ArrayOfLineItems{n} holding
                    // zero or more LineItems{n}, and the LineItems{n} type itself; all types go
                    // into the shared root.
                    pobjRoot.Add(pobjComplex);

                    // Recurses into the nested list with the new type, so its fields and deeper
                    // lists go into LineItems{n}; the outer loop continues with the original
                    // sequence.
                    CreateLoopNodes(entry as ArrayList, pobjRoot, pobjComplex, pstrNodeName);

                }
            }
        }
    }
}

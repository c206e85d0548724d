/*
 * Turns a serialized solution model into a packaged form template (.xsn cabinet) in a temporary
 * directory. ProcessForm reads the Form_JSON, FormSchemaXml, DataConnection, DefaultView,
 * FieldPack, JavaScript and CSS nodes of the input XmlDocument. From them it writes the sample
 * data, schema, template, per-view XSL, image, script, style and manifest files, then packs every
 * name collected in filesToArchive into the cabinet. A single Hashtable of placeholder values is
 * filled step by step and shared across the resource templates, so the manifest is rendered last.
 * Data connections loaded during the sample-data step are kept in a field so that later
 * custom-control processing can rewrite list queries.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Web;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Deployment.Compression;
using System.Collections;
using System.Collections.Generic;
using System.Security;
using System.Resources;
using System.Linq;
using System.Reflection;
using ComposerFormPackager.Properties;
using Talberen.Solution;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talberen.Composer
{
    /// <summary>
    /// Holds per-run state (the connection dictionary and the two per-view control buffers), so one
    /// instance should not run ProcessForm on two forms at the same time.
    /// </summary>
    public class BFFormXsnPackagerImpl
    {
        /// <summary>
        /// Shared NLog logger used for ENTER/EXIT tracing and for reporting images that cannot be
        /// found.
        /// </summary>
        private static readonly NLog.Logger log = NLog.LogManager.GetLogger("Talberen.Composer");

        ////
        // constant values
        ////
        private const string MANIFEST_FILENAME = "manifest.xsf";
        private const string SAMPLE_DATA_FILENAME = "sampledata.xml";
        private const string MYSCHEMA_FILENAME = "myschema.xsd";
        private const string TEMPLATE_FILENAME = "template.xml";
        private const string SVCUSTOMFORM_FILENAME = "svcustomform.js";
        private const string SVCUSTOMEXTJS_FILENAME = "svexternal.js";
        private const string SVCUSTOMCSS_FILENAME = "svcustomstyles.css";
        private const string SVCUSTOMEXTCSS_FILENAME = "svexternal.css";

        /// <summary>
        /// Adapter fragments written with {{Key}} placeholders; the Hashtable passed to
        /// Utils.ReplaceKeys with each fragment uses the same key names, such as ConnectionString,
        /// SelectStatement and Name here.
        /// </summary>
        private const string ADO_ADAPTER_TEMPLATE = "\r\n" + "<xsf:adoAdapter connectionString=\"{{ConnectionString}}\" commandText=\"{{SelectStatement}}\" queryAllowed=\"yes\" name=\"{{Name}}\"></xsf:adoAdapter>";

        /// <summary>
        /// SPSiteURL, SPGUID, SPListName, Name and SPFields are filled in processDataObject;
        /// SPFields receives the concatenated SP_FIELD_TEMPLATE lines built by getFields.
        /// </summary>
        private const string SP_ADAPTER_TEMPLATE = "\r\n" +
            "<xsf:sharepointListAdapter siteUrl=\"{{SPSiteURL}}\" sharepointGuid=\"{{SPGUID}}\" infopathGroup=\"{{SPListName}}\" queryAllowed=\"yes\" submitAllowed=\"no\" name=\"{{Name}}\">\r\n\t{{SPFields}}\r\n" +
                "</xsf:sharepointListAdapter>";

        /// <summary>
        /// getFields fills this with plain string.Replace, so the same column name lands in both
        /// sharepointName and infopathName.
        /// </summary>
        private const string SP_FIELD_TEMPLATE = "\r\n" +
            "\t<xsf:field sharepointName=\"{{SPFieldName}}\" infopathName=\"{{SPFieldName}}\"></xsf:field>";

        /// <summary>
        /// WSOperations receives one rendered WS_OPERATION_TEMPLATE, because processDataObject
        /// builds exactly one operation per SOAP connection.
        /// </summary>
        private const string WS_ADAPTER_TEMPLATE = "\r\n" +
            "<xsf:webServiceAdapter name=\"{{Name}}\" wsdlUrl=\"{{WSDLURL}}\" >\r\n" +
            "\t{{WSOperations}}\r\n" +
            "</xsf:webServiceAdapter>";

        /// <summary>
        /// Source is set to the connection's table name plus ".xml" when the template is filled.
        /// </summary>
        private const string WS_OPERATION_TEMPLATE = "\r\n" +
            "<xsf:operation name=\"{{Name}}\" "
            + ">\r\n" +
            "\t<xsf:input source=\"{{Source}}\" >" +
            "</xsf:input>\r\n" +
            "</xsf:operation>";

        /// <summary>
        /// Rendered once per FieldPack node, using the node's guid, name, majorVersion and
        /// minorVersion attributes.
        /// </summary>
        private const string FIELD_PACK_TEMPLATE = "<xsf2:fieldPack guid=\"{{guid}}\" name=\"{{name}}\" majorVersion=\"{{majorVersion}}\" minorVersion=\"{{minorVersion}}\"></xsf2:fieldPack>";

        /// <summary>
        /// Per-view output buffers: ProcessForm resets both before each view,
        /// innerProcessCustomControls appends XSL templates for repeating and attachment controls,
        /// and ProcessForm then copies them into the RepeatingCustomControls and
        /// AttachmentCustomControls placeholders.
        /// </summary>
        private StringBuilder RepeatingCustomControls = new StringBuilder();
        private StringBuilder AttachmentCustomControls = new StringBuilder();
        private const string INFOPATH_DFS_NS = "http://schemas.microsoft.com/office/infopath/2003/dataFormSolution";

        /// <summary>
        /// Wrapped around the concatenated promoted-field entries only when at least one field has
        /// an SPFieldName; otherwise the PromotedFields placeholder is an empty string.
        /// </summary>
        private const string PROMOTED_FIELDS_TEMPLATE = @"
<xsf:listProperties>
	<xsf:fields>
		{0}
	</xsf:fields>
</xsf:listProperties>
";
        /// <summary>
        /// Positional markers {0} to {4} are swapped with string.Replace, not string.Format, so
        /// braces in field names or bindings do not cause format errors; {4} holds the optional
        /// aggregation attribute.
        /// </summary>
        private const string PROMOTED_FIELD_TEMPLATE = "<xsf:field name=\"{0}\" type=\"{1}\" node=\"{2}\" maxLength=\"{3}\" {4} ></xsf:field>";

        private const string VIEW_COMPONENT_TEMPLATE = @"
<xsf:file name=""{0}"">
	<xsf:fileProperties>
		<xsf:property name=""fileType"" type=""string"" value=""viewComponent""></xsf:property>
	</xsf:fileProperties>
</xsf:file>";

        /// <summary>
        /// One entry per view, declaring the view's .xsl file; {0} is the view name, so the name
        /// must match the file written for that view.
        /// </summary>
        private const string VIEW_FILES_TEMPLATE = @"
<xsf:file name=""{0}.xsl"">
	<xsf:fileProperties>
		<xsf:property name=""lang"" type=""string"" value=""1033""></xsf:property>
		<xsf:property name=""mode"" type=""string"" value=""1""></xsf:property>
		<xsf:property name=""componentId"" type=""string"" value=""1""></xsf:property>
	</xsf:fileProperties>
</xsf:file>
";
        /// <summary>
        /// {0} supplies both the view name and its transform file, and {1} supplies the view label
        /// shown as the caption.
        /// </summary>
        private const string VIEWS_TEMPLATE = @"
		<xsf:view name=""{0}"" caption=""{1}"">
			<xsf:mainpane transform=""{0}.xsl""></xsf:mainpane>
		</xsf:view>
";

        /// <summary>
        /// Both values are copied onto custom controls while views are processed, so they must be
        /// set before ProcessForm is called.
        /// </summary>
        public string SolutionName { get; set; }
        public string ProcessDefinitionName { get; set; }
        /// <summary>
        /// Connections keyed by name, filled during ProcessForm's sample-data step; a later
        /// connection with a duplicate name replaces the earlier one, and query controls can only
        /// find connections that were loaded before the views are processed.
        /// </summary>
        private Dictionary<string, DataConnection> dataConnections = new Dictionary<string,DataConnection>();

        public BFFormXsnPackagerImpl()
        {
        }

        /// <summary>
        /// True only for the assemblies that define FormModel and DataConnection.
        /// </summary>
        private static bool IsModelAssembly(Assembly a)
        {
            return a == typeof(FormModel).Assembly || a == typeof(DataConnection).Assembly;
        }

        /// <summary>
        /// Decides which types a "$type" entry may name. Arrays are judged by their element type.
        /// Generic types pass when their definition comes from the core collections assembly or a
        /// model assembly and every type argument also passes. Other types pass when they come from
        /// a model assembly, are string, or are value types from the core library. A null type,
        /// such as an unresolved name, fails.
        /// </summary>
        private static bool IsModelType(Type t)
        {
            if (t == null) return false;
            // Recursion example: a FormElement[] is reduced to FormElement and checked against the
            // model assemblies.
            if (t.IsArray) return IsModelType(t.GetElementType());
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                // Example: List<string> passes because List<> and string both pass, while a
                // generic from any other assembly fails even when all of its arguments pass.
                return (def.Assembly == typeof(List<>).Assembly || IsModelAssembly(def.Assembly))
                    && t.GetGenericArguments().All(IsModelType);
            }
            return IsModelAssembly(t.Assembly) || t == typeof(string)
                || (t.IsValueType && t.Assembly == typeof(string).Assembly);
        }

        /// <summary>
        /// Walks every property at any depth of the JSON and throws before deserialization if a
        /// "$type" value names a type that IsModelType rejects; callers run it before each
        /// DeserializeObject that honours type names.
        /// </summary>
        private static void CheckTypeNames(string json)
        {
            var container = JToken.Parse(json) as JContainer;
            // A JSON value that is not an object or array has no properties to inspect, so it is
            // accepted without checks.
            if (container == null) return;
            foreach (JProperty p in container.Descendants().OfType<JProperty>())
            {
                // Type.GetType with throwOnError false yields null for names it cannot resolve,
                // and IsModelType(null) is false, so unknown type names also throw.
                if (p.Name == "$type" && !IsModelType(Type.GetType((string)p.Value, false)))
                {
                    throw new JsonSerializationException("Type not allowed in form model: " + p.Value);
                }
            }
        }

        /// <summary>
        /// Builds yyyy-MM-ddThh&lt;c&gt;mm&lt;c&gt;ss by hand: the year is written as is, and
        /// month, day, hour (0–23 from DateTime.Hour), minute and second are zero-padded to two
        /// digits. For example, month 3, hour 5, minute 7 and second 9 with c ":" give "-03-" and
        /// "T05:07:09"; only the time parts use the separator c.
        /// </summary>
        private static string GetDateString(DateTime now, string c) {
            StringWriter sw = new StringWriter();
            sw.Write(now.Year);
            sw.Write("-");
            // Each "< 10" check adds the leading zero, so a value of 10 or more is written with
            // its own two digits.
            if (now.Month < 10)
            {
                sw.Write("0");
            }
            sw.Write(now.Month);
            sw.Write("-");
            if (now.Day < 10)
            {
                sw.Write("0");
            }
            sw.Write(now.Day);
            sw.Write("T");
            if (now.Hour < 10)
            {
                sw.Write("0");
            }
            sw.Write(now.Hour);
            sw.Write(c);
            if (now.Minute < 10)
            {
                sw.Write("0");
            }
            sw.Write(now.Minute);
            sw.Write(c);
            if (now.Second < 10)
            {
                sw.Write("0");
            }
            sw.Write(now.Second);
            sw.Close();

            return sw.ToString();
        }

        /**
         * Format the given date as yyyy-MM-dd'T'hh-mm-ss.
         */
        private static string GetHyphenDateString(DateTime now)
        {
            return GetDateString(now, "-");
        }


        /**
        * Format the given date as yyyy-MM-dd'T'hh:mm:ss.
        */
        private static string GetColonDateString(DateTime now)
        {
            return GetDateString(now, ":");
        }

        /**
         * this serves one function of adding the data-link attribute to the html for each input, needed for read-only calc handling.
         * The declaration of the data-link is made on every matched input that has an id and is not hidden.
         */
        private void AddDataLinks(XmlNode theFormNode, String theXPath)
        {
            XmlNodeList dFields = theFormNode.SelectNodes(theXPath);
            foreach (XmlNode dField in dFields)
            {
                if (dField.Attributes["type"] != null && dField.Attributes["type"].Value != "hidden" && dField.Attributes["id"] != null)
                {
                    XmlAttribute newAttr = theFormNode.OwnerDocument.CreateAttribute("data-link");
                    newAttr.Value = "my_myFields.my_" + dField.Attributes["id"].Value + ".ws_text";

                    dField.Attributes.Append(newAttr);
                }
            }
        }

        /// <summary>
        /// Builds every file of the package in tmpDir and packs them into xsnFile. The steps depend
        /// on each other: the form model and bindings come first, data connections must load before
        /// views so query controls can find them, and the manifest is rendered after the view,
        /// image, field-pack, promoted-field and data-object text exists. Any failure propagates to
        /// the caller, and files already written stay in tmpDir.
        /// </summary>
        public void ProcessForm(XmlDocument theXmlDocument, string tmpDir, string xsnFile, DeploymentProfile dp)
        {
            log.Debug("ENTER: ProcessForm");
            var filesToArchive = new List<string>();

            try
            {
                // The form JSON is required; without it nothing else can be built, so the method
                // stops here with an exception.
                var formJSONNode = theXmlDocument.SelectSingleNode("/SolutionModel/Form_JSON");
                if (formJSONNode == null) {
                    throw new Exception("Unexpected null Form JSON.");
                }
                var jsonString = formJSONNode.InnerText;
                // TypeNameHandling.All makes the deserializer create whatever types "$type" names,
                // which is why CheckTypeNames runs on the same string first.
                var settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.All
                };
                CheckTypeNames(jsonString);
                var form = JsonConvert.DeserializeObject<FormModel>(jsonString, settings);
                log.Debug("Deserialized form model from JSON");

                #region "attributeSetup"
                XmlNode schemaNode = theXmlDocument.SelectSingleNode("/SolutionModel/FormSchemaXml");
                // The schema node's raw text is reused as the {0} argument for both sampledata.xml
                // and template.xml.
                string schema = schemaNode.InnerText;
                string namepublic = "";
                var mdsList = new ArrayList();//list of name to mds property values  (ArrayList (NameMDSAttributePair))

                // Only the first schema entry of the form model is used for bindings and for
                // myschema.xsd.
                FormSchema s = form.Schema[0];
                log.Debug("Processing form data schema");
                // Flattened leaf fields that have a non-empty binding, in document order; this
                // same list later drives the promoted fields and the JavaScript change handlers.
                List<FormDataSchema> binding_array = getFormDataBindings(s.Form_Data);

                for (int i = 0, size = binding_array.Count; i < size; i++)
                {
                    FormDataSchema f = binding_array[i];
                    string test = f.nodeName;
                    mdsList.Add(new NameMDSAttributePair { Name = test, MdsAttribute = "" });

                    //Handle Promoted fields
                    if (f.SPFieldName != null && f.SPFieldName.Length > 0)
                    {

                        log.Debug("processing promoted field: " + f.SPFieldName + ", type: " + f.datatype + ", xpath: " + f.binding);

                        // Example: SPFieldFunction "sum" produces the attribute text `
                        // aggregation="sum"`, and an empty or null function produces nothing.
                        string aggregation = (f.SPFieldFunction != null && f.SPFieldFunction.Length > 0) ? " aggregation=\"" + f.SPFieldFunction + "\"" : "";
                        // Type and maxLength come from Utils converting the field's own datatype;
                        // the node attribute is the raw binding XPath.
                        string promotedField = PROMOTED_FIELD_TEMPLATE.Replace("{0}", f.SPFieldName).Replace("{1}", Utils.convertDataType(f.datatype)).Replace("{2}", f.binding).Replace("{3}", Utils.getMaxLengthValue(f.datatype)).Replace("{4}", aggregation);
                        namepublic += promotedField;
                    }
                }

                // Placeholder values shared by every resource template rendered below; keys added
                // earlier stay present for later templates.
                var hashtable = new Hashtable();
                #endregion

                #region "manifest.xml"

                // The manifest name is added to the archive list now, but the file is only written
                // after all the other sections have filled in their placeholders.
                string manifestFileName = new FileInfo(Path.Combine(tmpDir, MANIFEST_FILENAME)).FullName;
                filesToArchive.Add(MANIFEST_FILENAME);

                // PublishUrl holds the full local path of manifest.xsf inside tmpDir.
                hashtable["PublishUrl"] = manifestFileName;
                // A single UTC timestamp feeds both date formats, so HyphenDate and ColonDate
                // always describe the same second.
                DateTime now = DateTime.UtcNow;
                string hyphenDate = GetHyphenDateString( now );
                hashtable["HyphenDate"] = hyphenDate;
                string colonDate = GetColonDateString( now );
                hashtable["ColonDate"] = colonDate;

                #endregion

                #region "sampledata.xml"
                var sampleDataString = new StringBuilder();

                // now create the sampledata.xml file and attach it
                log.Debug("Creating sampledata.xml");
                string detail = "";
                
                // Each connection is checked, deserialized, stored in dataConnections and turned
                // into sample-data XML; the same nodes are parsed again later for the manifest's
                // data objects.
                var dataConnectionNodes = theXmlDocument.SelectNodes("/SolutionModel/DataConnection");
                if (dataConnectionNodes != null) {
                    foreach (XmlNode node in dataConnectionNodes)
                    {
                        CheckTypeNames(node.InnerText);
                        var dc = JsonConvert.DeserializeObject<DataConnection>(node.InnerText, settings);
                        // Storing by name here is what lets innerProcessCustomControls find the
                        // connection named in a query control's datasource.
                        dataConnections[dc.name] = dc;
                        detail += LoadDataConnection(dc);
                    }
                }

                // After key replacement the resource is used as a composite format string: {0}
                // receives the schema text and {1} the concatenated connection fragments. Any
                // other single brace left in the text would make string.Format throw.
                string sampleData = string.Format(Utils.ReplaceKeys(Resources.Sampledata, hashtable), schema, detail);

                File.WriteAllText(Path.Combine(tmpDir, SAMPLE_DATA_FILENAME), sampleData );
                filesToArchive.Add(SAMPLE_DATA_FILENAME);
                #endregion

                #region "myschema.xsd"
                // now create the myschema.xsd file and attach it
                log.Debug("Creating myschema.xsd");

                var xmlSchemaBuffer = new StringBuilder();
                // Root call with the FormSchema, which makes the top element myFields; nested
                // groups are handled by the method's own recursion.
                xmlSchemaBuffer = this.getSchemaDefinition(s);
                hashtable["schema_data"] = xmlSchemaBuffer.ToString();

                File.WriteAllText(Path.Combine(tmpDir, MYSCHEMA_FILENAME), Utils.ReplaceKeys(Resources.MySchema, hashtable));
                filesToArchive.Add(MYSCHEMA_FILENAME);
                #endregion

                #region "template.xml"

                // now make the template.xml file for use by form
                log.Debug("Creating template.xml");
                // Template.xml gets the same schema text as sampledata.xml, but without the
                // data-connection fragments.
                string updatedTemplateXml = string.Format(Utils.ReplaceKeys(Resources.Template, hashtable), schema);
                File.WriteAllText(Path.Combine(tmpDir, TEMPLATE_FILENAME), updatedTemplateXml );
                filesToArchive.Add(TEMPLATE_FILENAME);
                #endregion

                #region "view1.xsl"

                log.Debug("Processing form views");

                // iterate through all views of the form.

                // get the default view
                XmlNode defaultViewNode = theXmlDocument.SelectSingleNode("/SolutionModel/DefaultView");
                string defaultView = null;

                // DefaultView must have a child node whose Value carries the view name; when the
                // node is absent the first view processed becomes the default.
                if(defaultViewNode != null) {
                    defaultView = defaultViewNode.FirstChild.Value;
                }

                string viewFiles = "";
                string views = "";
                var addedViewImages = new HashSet<string>();

				sampleDataString = new StringBuilder();

				foreach (FormView aView in form.View)
                {
                    // Fresh buffers for every view, so controls from one view never leak into
                    // another view's XSL.
                    RepeatingCustomControls = new StringBuilder();
                    AttachmentCustomControls = new StringBuilder();
                    // Images are gathered across all views into one set, so an image used by
                    // several views is copied and declared only once.
                    addedViewImages.UnionWith(getViewImages(aView));
                    string viewName = aView.name;

                    // If there was no marked default view, use the first one.
                    if (defaultView == null)
                    {
                        defaultView = viewName;
                    }

                    // ProcessCustomControls must run before the next two lines, because it is what
                    // fills the repeating and attachment buffers they read.
                    hashtable["CustomControls"] = ProcessCustomControls( aView, dp );
                    hashtable["RepeatingCustomControls"] = RepeatingCustomControls.ToString();
                    hashtable["AttachmentCustomControls"] = AttachmentCustomControls.ToString();

                    // Each view renders the same View1 resource; only the custom-control
                    // placeholders differ between views.
                    string view1 = Utils.ReplaceKeys(Resources.View1, hashtable);
                    File.WriteAllText(Path.Combine(tmpDir, viewName + ".xsl"), view1 );
                    filesToArchive.Add(viewName + ".xsl");

                    // View names become file names and manifest entries, so two views with the
                    // same name would overwrite one file and declare it twice.
                    viewFiles += VIEW_FILES_TEMPLATE.Replace("{0}", viewName);
                    views += VIEWS_TEMPLATE.Replace("{0}", viewName).Replace("{1}", aView.label);
                }   // Process each view in the form

                // Write the image files for the views.
                foreach (string uri in addedViewImages)
                {
                    // getImagePath returns null for sources it cannot resolve, and those images
                    // are logged and left out of the package instead of stopping the build.
                    string imagePath = getImagePath(uri);
                    if (imagePath == null)
                    {
                        log.Error("Skipping missing image: " + uri);
                        continue;
                    }

                    string name = Path.GetFileName(imagePath);
                    string outFile = Path.Combine(tmpDir, name);

                    // The source path is used only to find the file; it is copied under its bare
                    // file name, overwriting any earlier copy with the same name.
                    File.Copy(imagePath, outFile, true);

                    // Each copied image is declared in the manifest as a view component and added
                    // to the archive list.
                    viewFiles += VIEW_COMPONENT_TEMPLATE.Replace("{0}", name);
                    filesToArchive.Add(name);
                }

                #endregion


                #region "FieldPack"
                var fieldPacks = "";
                // Every FieldPack node must carry guid, name, majorVersion and minorVersion
                // attributes; a missing one makes .Value throw and ends the build.
                XmlNodeList theFieldPacks = theXmlDocument.SelectNodes("/SolutionModel/FieldPack");
                if (theFieldPacks != null) {
                    foreach (XmlNode thisFieldPackNode in theFieldPacks)
                    {
                        var tempating = new Hashtable();
                        tempating["guid"] = thisFieldPackNode.Attributes["guid"].Value;
                        tempating["name"] = thisFieldPackNode.Attributes["name"].Value;
                        tempating["majorVersion"] = thisFieldPackNode.Attributes["majorVersion"].Value;
                        tempating["minorVersion"] = thisFieldPackNode.Attributes["minorVersion"].Value;
                        fieldPacks += Utils.ReplaceKeys(FIELD_PACK_TEMPLATE, tempating);
                    }
                }
                #endregion

                #region "data objects"

                var promotedFields = "";

                // namepublic stays empty when no field has an SPFieldName, so the manifest then
                // gets no listProperties block.
                if (namepublic.Length > 0)
                {
                    promotedFields = PROMOTED_FIELDS_TEMPLATE.Replace("{0}", namepublic);
                }
                #endregion

                #region "manifest.xsf"

                // now make the manifest.xsf file
                log.Debug("Processing manifest.xsf");
                // These keys complete the manifest placeholders; DefaultView is null only when the
                // form has no views and no DefaultView node.
                hashtable["ViewFiles"] = viewFiles;
                hashtable["Views"] = views;
                hashtable["FieldPacks"] = fieldPacks;
                hashtable["PromotedFields"] = promotedFields;
                hashtable["DefaultView"] = defaultView;

                // Second pass over the same connection nodes, which renders adapter XML for the
                // manifest and, for SOAP connections, adds schema and sample files to the archive
                // list.
                hashtable["DataObjects"] = processDataObjects( dataConnectionNodes, filesToArchive, tmpDir, dp );

                // The manifest file is written last because its placeholders depend on every
                // earlier section.
                string manifestXml = Utils.ReplaceKeys(Resources.Manifest, hashtable);
                File.WriteAllText(manifestFileName, manifestXml);

                #endregion

                #region "svcustomform.js"

                log.Debug( "Processing svcustomform.js" );
                sampleDataString = new StringBuilder();

                // Emits one JavaScript change handler per bound leaf field. Each handler reacts to
                // that field's property changes, records its binding in SVFormUpdatedXPaths once,
                // and runs $form.executeRules for the field's XPath.
                foreach (var f in binding_array)
                {
                    // init_target guards against echo events: the first change claims it with the
                    // field name, a change for the same field while it is claimed clears it and
                    // returns without running rules, and after the rules run it is cleared again.
                    // Rule errors are caught and logged, so one failing rule does not stop the
                    // handler.
                    string jsBindingSet = @"
(function(field)
{
    $j($form.wsFormDataJson{0}).on(""propertyChange"", function(o, f)
    {
		if ($form.init_target == null) $form.init_target = ""{1}"";
		else if ($form.init_target == ""{1}"") {
			$form.init_target = null;
			return;
		}
		if ($j.inArray(""{3}"", SVFormUpdatedXPaths) < 0) SVFormUpdatedXPaths.push(""{3}"");
		try { $form.executeRules(""{2}""); } catch(e) {log.error(e);}
		$form.init_target = null;
    });
})(""{1}"");
";
                    // {0} is the binding passed through Utils.escapeNS for use as a property path,
                    // {1} is the node name, and {3} is the raw binding stored in
                    // SVFormUpdatedXPaths.
                    jsBindingSet = jsBindingSet.Replace("{0}", Utils.escapeNS(f.binding));
                    jsBindingSet = jsBindingSet.Replace("{1}", f.nodeName);
                    string xPath = f.binding;
                    // Unindexed repeating paths are pinned to the first row. Example:
                    // my:myFields/my:G/my:Repeating_Content/my:Amt becomes
                    // my:myFields/my:G/my:Repeating_Content[0]/my:Amt, while a path that already
                    // contains "Repeating_Content[" is left as is.
                    if (xPath.IndexOf("Repeating_Content[") == -1)
                    {
                        xPath = xPath.Replace("Repeating_Content", "Repeating_Content[0]");
                    }
                    // Only the rules call receives the indexed path; the update list keeps the
                    // original binding.
                    jsBindingSet = jsBindingSet.Replace("{2}", xPath);
                    jsBindingSet = jsBindingSet.Replace("{3}", f.binding);
                    sampleDataString.Append( jsBindingSet );
                    sampleDataString.AppendLine("");
                }

                // The full form JSON is embedded as a formJSON variable after the handlers, in the
                // same text that replaces {0} in the SVCustomForm resource.
                sampleDataString.Append("var formJSON = ");
                sampleDataString.Append(jsonString);
                sampleDataString.AppendLine(";");

                // {0} in the script resource receives the handlers plus formJSON, and {1} receives
                // the fixed text submitButton.
                string populateFormDataJson = Resources.SVCustomForm.Replace("{0}", sampleDataString.ToString());
                String submitButton = "submitButton";
                if (submitButton != null)
                {
                    populateFormDataJson = populateFormDataJson.Replace("{1}", submitButton);
                }

                XmlNode javaScriptNode = theXmlDocument.SelectSingleNode("/SolutionModel/JavaScript");
                // Custom script from the model is appended after the generated code only when it
                // has non-whitespace content.
                if (javaScriptNode != null && javaScriptNode.InnerText.Trim().Length > 0)
                {
                    populateFormDataJson = populateFormDataJson + "\n" + javaScriptNode.InnerText;
                }

                File.WriteAllText(Path.Combine(tmpDir, SVCUSTOMFORM_FILENAME), populateFormDataJson);
                filesToArchive.Add(SVCUSTOMFORM_FILENAME);

                #endregion

                #region "JavaScriptReference to svexternal.js"

                XmlNodeList refNodes = theXmlDocument.SelectNodes("/SolutionModel/JavaScriptReference");
                // svexternal.js is written only when at least one reference exists; it holds one
                // script tag per reference, using each node's trimmed text as the src.
                if (refNodes != null && refNodes.Count > 0)
                {
                    log.Debug("Processing: svexternal.js");
                    string svExternalJsContents = "";
                    foreach (XmlNode thisRefNode in refNodes)
                    {
                        // Reference text is inserted as given, with no escaping or validation.
                        svExternalJsContents += "<script src=\"{0}\"></script>".Replace("{0}", thisRefNode.InnerText.Trim());
                    }
                    File.WriteAllText(Path.Combine(tmpDir, SVCUSTOMEXTJS_FILENAME), svExternalJsContents);
                    filesToArchive.Add(SVCUSTOMEXTJS_FILENAME);
                }

                #endregion

                #region "CSS to svcustomstyles.css"

                XmlNode CSSStylesNode = theXmlDocument.SelectSingleNode("/SolutionModel/CSS");
                // The stylesheet is written unchanged and only when it has non-whitespace content;
                // an empty CSS node adds no file.
                if (CSSStylesNode != null && CSSStylesNode.InnerText.Trim().Length > 0)
                {
                    log.Debug("Processing: svcustomstyles.css");
                    File.WriteAllText(Path.Combine(tmpDir, SVCUSTOMCSS_FILENAME), CSSStylesNode.InnerText);
                    filesToArchive.Add(SVCUSTOMCSS_FILENAME);
                }

                #endregion

                #region "CSSReference to svexternal.css"

                // Same pattern as the script references: one link tag per reference, and
                // svexternal.css is created only when at least one reference exists.
                XmlNodeList cssRefNodes = theXmlDocument.SelectNodes("/SolutionModel/CSSReference");
                if (cssRefNodes != null && cssRefNodes.Count > 0)
                {
                    log.Debug("Processing: svexternal.css");
                    String svExternalCSSContents = "";
                    foreach (XmlNode thisRefNode in cssRefNodes)
                    {
                        svExternalCSSContents += "<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\" />".Replace("{0}", thisRefNode.InnerText.Trim());
                    }
                    File.WriteAllText(Path.Combine(tmpDir, SVCUSTOMEXTCSS_FILENAME), svExternalCSSContents);
                    filesToArchive.Add(SVCUSTOMEXTCSS_FILENAME);
                }

                #endregion

                // Only names recorded in filesToArchive are packed, so any file written to tmpDir
                // without being added to that list stays out of the .xsn.
                PackageCAB( tmpDir, filesToArchive, xsnFile );

                log.Debug("EXIT: ProcessForm");
            }
            catch (Exception e)
            {
                var message = e.Message;
                throw e;
            }
        }

        /// <summary>
        /// Depth-first flattening of the data schema: a leaf with a non-empty binding is collected,
        /// and any other entry is searched through its own Form_Data, so the output keeps document
        /// order.
        /// </summary>
        private List<FormDataSchema> getFormDataBindings(IList<FormDataSchema> fd)
        {
            List<FormDataSchema> output = new List<FormDataSchema>();

            for (int i = 0, size = fd.Count; i < size; i++)
            {
                // A leaf with an empty binding is not collected; it falls into the recursive
                // branch and is searched through its own Form_Data instead.
                if (fd[i].isLeaf && fd[i].binding.Length > 0)
                {
                    output.Add(fd[i]);
                }
                else
                {
                    // Non-leaf groups add nothing themselves; only their bound descendants appear
                    // in the output.
                    output.AddRange(getFormDataBindings(fd[i].Form_Data));
                }
            }
            return output;
        }

        /// <summary>
        /// Builds the ref entries for a complex element's children, one MySchema_Element per entry
        /// named by its full nodeName, each optional through minOccurs 0.
        /// </summary>
        private StringBuilder getSchemaElementReferences(IList<FormDataSchema> fdList)
        {
            StringBuilder output = new StringBuilder();
            Hashtable hashtable = new Hashtable();

            // name_ref "ref" makes the MySchema_Element resource produce references here, whereas
            // getSchemaDefinition uses "name" to produce definitions.
            hashtable["name_ref"] = "ref";
            hashtable["datatype"] = "";
            hashtable["minoccurs"] = "minOccurs=\"0\"";
            hashtable["maxoccurs"] = "";
            hashtable["nillable"] = "";

            for (int i = 0, size = fdList.Count; i < size; i++)
            {
                FormDataSchema fd = fdList[i];
                hashtable["binding"] = fdList[i].nodeName;

                // Entries of type rowbindings are marked with maxOccurs unbounded so the element
                // may repeat.
                if (fd.type == "rowbindings")
                {
                    hashtable["maxoccurs"] = "maxOccurs=\"unbounded\"";
                }
                output.Append(Utils.ReplaceKeys(Resources.MySchema_Element, hashtable));
            }

            return output;
        }

        // return a list of all image source URLs found in this view.
        private HashSet<string> getViewImages(object fe)
        {
            // Recursively collects non-empty img_src values from the whole element tree; the
            // HashSet removes duplicate URLs.
            var retval = new HashSet<string>();
            IList<FormElement> elements = new List<FormElement>();

            // Only FormGroup and FormView have children; for every other element the list stays
            // empty and the loop does nothing.
            if (fe is FormGroup) {
                elements = ((FormGroup)fe).Elements;
            }
            if (fe is FormView) {
                elements = ((FormView)fe).Elements;
            }

            for (int index = 0, i = elements.Count; index < i; index++)
            {
                retval.UnionWith(getViewImages(elements[index]));
            }

            // The control check runs after the child loop, so an element's own image is added
            // together with its descendants' images.
            if (fe is FormControl)
            {
                string src = ((FormControl)fe).img_src;
                if (src != null && src.Length > 0)
                {
                    retval.Add(src);
                }
            }

            return retval;
        }

        /// <summary>
        /// Emits one complex element for fs followed by definitions of its children, recursing into
        /// groups. Called with a FormSchema it yields the myFields root; called with a
        /// FormDataSchema it yields that group's element. The result is placed in the schema_data
        /// placeholder of myschema.xsd.
        /// </summary>
        private StringBuilder getSchemaDefinition(object fs)
        {
            StringBuilder output = new StringBuilder();
            IList<FormDataSchema> fdList = new List<FormDataSchema>();

            // Any other argument type leaves fdList empty, which produces a complex element with
            // no references.
            if (fs is FormDataSchema)
            {
                fdList = ((FormDataSchema)fs).Form_Data;
            }
            else if (fs is FormSchema)
            {
                fdList = ((FormSchema)fs).Form_Data;
            }

            StringBuilder referencesList = getSchemaElementReferences(fdList);

            Hashtable hashtable = new Hashtable();

            // Only the root element gets the lax anyAttribute for the xml namespace; nested groups
            // get an empty processContents.
            if (fs is FormSchema)
            {
                hashtable["element"] = "myFields";
                hashtable["processContents"] = "<xsd:anyAttribute processContents=\"lax\" namespace=\"http://www.w3.org/XML/1998/namespace\"/>";
            }
            else
            {
                hashtable["element"] = ((FormDataSchema)fs).nodeName;
                hashtable["processContents"] = "";
            }

            hashtable["referenceList"] = referencesList.ToString();
            output.Append(Utils.ReplaceKeys(Resources.MySchema_complexElement, hashtable));

            // A fresh table for child definitions, so the reference keys set above do not carry
            // into them.
            hashtable = new Hashtable();

            hashtable["name_ref"] = "name";
            hashtable["minoccurs"] = "minOccurs=\"0\"";
            hashtable["maxoccurs"] = "";

            // Leaves are written inline as simple elements; groups recurse and append their own
            // complex element and children after it.
            for (int i = 0, size = fdList.Count; i < size; i++)
            {
                FormDataSchema fd = fdList[i];

                if (fd.isLeaf)
                {
                    // An empty datatype falls back to "string", so a leaf with datatype "" gets
                    // type="xsd:string".
                    string dataType = "string";

                    if (fdList[i].datatype.Length > 0) { dataType = fdList[i].datatype; }

                    hashtable["datatype"] = "type=\"xsd:" + dataType + "\"";
                    // A datatype of "NA" marks the element nillable, and every other datatype
                    // clears the flag.
                    if (dataType == "NA")
                    {
                        hashtable["nillable"] = "nillable=\"true\"";
                    }
                    else
                    {
                        hashtable["nillable"] = "";
                    }
                    // The first three characters are removed from nodeName, so names must start
                    // with "my:"; for example, my:Amount is defined as Amount. A nodeName shorter
                    // than three characters would make Substring throw.
                    hashtable["binding"] = fdList[i].nodeName.Substring("my:".Length);

                    output.Append(Utils.ReplaceKeys(Resources.MySchema_Element, hashtable));

                }
                else
                {
                    // Nested group definitions are appended after the current element, so the
                    // output lists parents before their children.
                    output.Append( getSchemaDefinition(fd).ToString());
                }
            }
            return output;
        }

        /// <summary>
        /// Iterate over the data connections and generate the manifest.xsf text.
        /// </summary>
        /// <param name="theDataConnections"></param>
        /// <returns></returns>
        private string processDataObjects(XmlNodeList theDataConnections, List<string> filesToArchive, string tmpDir, DeploymentProfile dp)
        {
            StringBuilder dataConnections = new StringBuilder();

            // Each node is checked, deserialized and rendered again here, independently of the
            // first pass in ProcessForm.
            foreach(XmlNode aDC in theDataConnections)
            {
                // Auto adds type information only where the declared type differs, but
                // CheckTypeNames still runs first on every "$type" the JSON contains.
                var settings = new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.Auto
                };
                CheckTypeNames(aDC.InnerText);
                var dc = JsonConvert.DeserializeObject<DataConnection>(aDC.InnerText, settings);
                log.Debug("Deserialized data connection from JSON");
                dataConnections.Append(this.processDataObject(dc, filesToArchive, tmpDir, dp));
            }

            return dataConnections.ToString();
        }

        /// <summary>
        /// Produces sample-data XML for one connection: the shared dataConnection resource filled
        /// with a ColonDate timestamp, the connection name, and a single empty row element.
        /// </summary>
        private string LoadDataConnection(DataConnection dc)
        {
            var hashtable = new Hashtable();
            hashtable["ColonDate"] = GetColonDateString(DateTime.UtcNow);
            hashtable["Name"] = dc.name;
            // Table and column names pass through Utils.SafeXmlNodeName because they become an
            // element name and attribute names.
            string safeTableName = Utils.SafeXmlNodeName(dc.table);
            var fields = "<d:" + safeTableName;
            // Example: table Orders with columns Id and Name gives <d:Orders Id="" Name=""/> for
            // names SafeXmlNodeName leaves unchanged; with no columns the element is <d:Orders/>.
            foreach (string s in dc.columns)
            {
                fields += " " + Utils.SafeXmlNodeName(s) + "=\"\"";
            }
            fields += "/>";
            hashtable["Fields"] = fields;
            return Utils.ReplaceKeys(Resources.dataConnection, hashtable);
        }

        /// <summary>
        /// Renders one manifest data object. Name and InitOnLoad are always set. The Adapter
        /// fragment depends on the connection type: ADO, ADORaw, SPList or SOAP. Any other type
        /// leaves Adapter unset in the table passed to the DataObject resource.
        /// </summary>
        private string processDataObject(DataConnection theDC, List<string> filesToArchive, string tmpDir, DeploymentProfile dp)
        {
            Dictionary<string, DeploymentVariant> deploymentVariants = dp.DeploymentVariants;
            Hashtable parms = new Hashtable();
            parms["Name"] = theDC.name;
            // retrieveOnLoad is written as "yes" or "no".
            parms["InitOnLoad"] = theDC.retrieveOnLoad ? "yes" : "no";

            // For ADO, a deployment variant keyed DataConnection_<name> can override the stored
            // connection string, and the chosen string then has its workstation token replaced.
            if (theDC.type == "ADO")
            {
                Hashtable innerParms = new Hashtable();
                innerParms["ConnectionString"] = replaceConnStringTokens(getDCVariant("DataConnection_", deploymentVariants, theDC.name, theDC.connectionString));
                innerParms["SelectStatement"] = buildSelectStatement(theDC);
                innerParms["Name"] = theDC.name;

                parms["Adapter"] = Utils.ReplaceKeys(ADO_ADAPTER_TEMPLATE, innerParms);
            }
            else if (theDC.type == "ADORaw")
            {
                // ADORaw takes its connection string from the server field, also overridable by
                // DataConnection_<name>; buildSelectStatement picks its SQL quoting from that same
                // server text.
                Hashtable innerParms = new Hashtable();
                innerParms["ConnectionString"] = getDCVariant("DataConnection_", deploymentVariants, theDC.name, theDC.server);
                innerParms["SelectStatement"] = buildSelectStatement(theDC);
                innerParms["Name"] = theDC.name;

                parms["Adapter"] = Utils.ReplaceKeys(ADO_ADAPTER_TEMPLATE, innerParms);
            }
            else if (theDC.type == "SPList")
            {
                // For SPList, variants SiteUrl_<name> and ListName_<name> can override the server
                // URL and the table used as the list name.
                Hashtable innerParms = new Hashtable();
                innerParms["SPSiteURL"] = getDCVariant("SiteUrl_", deploymentVariants, theDC.name, theDC.server);
                // The list GUID is always written empty.
                innerParms["SPGUID"] = "";
                innerParms["SPListName"] = getDCVariant("ListName_", deploymentVariants, theDC.name, theDC.table);
                innerParms["Name"] = theDC.name;
                innerParms["SPFields"] = getFields(theDC.columns);

                parms["Adapter"] = Utils.ReplaceKeys(SP_ADAPTER_TEMPLATE, innerParms);
            }
            else if (theDC.type == "SOAP")
            {
                // For SOAP, server is used directly as the WSDL URL with no deployment variant,
                // and table names the single web-service operation.
                Hashtable innerParms = new Hashtable();
                innerParms["WSDLURL"] = theDC.server;
                innerParms["Name"] = theDC.name;

                Hashtable operation = new Hashtable();
                operation["Name"] = theDC.table;
                operation["Source"] = theDC.table + ".xml";
                innerParms["WSOperations"] = Utils.ReplaceKeys(WS_OPERATION_TEMPLATE, operation);

                parms["Adapter"] = Utils.ReplaceKeys(WS_ADAPTER_TEMPLATE, innerParms);

                // The schema and sample files are added to filesToArchive as a side effect, so
                // SOAP connections put extra files into the package.
                createWebServiceSchema(theDC.name, theDC.typeSchema,  tmpDir, filesToArchive);
            }

            return Utils.ReplaceKeys(Resources.DataObject, parms);

        }

        /// <summary>
        /// Looks up prefix+dcName in the profile's variants and returns that variant's value,
        /// otherwise the default. Example: prefix "SiteUrl_" with connection Staff checks the key
        /// SiteUrl_Staff.
        /// </summary>
        private string getDCVariant(string prefix, Dictionary<string, DeploymentVariant> variants, string dcName, string defaultValue)
        {
            string key = prefix + dcName;
            if (variants.ContainsKey(key))
            {
                return variants[key].GetValue();
            }
            else
            {
                return defaultValue;
            }
        }

        #region "Web Service Specific"

        /// <summary>
        /// Writes three archive files for a SOAP connection: &lt;name&gt;.xsd from the wsSchema
        /// resource, &lt;name&gt;1.xsd holding the raw type schema, and &lt;name&gt;.xml with
        /// sample query and data fields generated from that schema. All three names are appended to
        /// filesToArchive.
        /// </summary>
        private void createWebServiceSchema(string name, string typeSchemaXml, string tmpDir, List<string> filesToArchive)
        {
            XmlDocument xDoc = new XmlDocument();
            // With a null resolver, LoadXml does not fetch any external resources the schema text
            // refers to.
            xDoc.XmlResolver = null;
            xDoc.LoadXml(typeSchemaXml);
            Hashtable parms = new Hashtable();

            // Write the XSD businessDataYYY schema
            string tns = xDoc.DocumentElement.GetNamespaceOfPrefix("tns");
            parms["WS_Namespace"] = tns;
            parms["Name"] = name;
            // WS_Namespace is the namespace bound to the tns prefix on the type schema's root
            // element, and it is used for both the wrapper schema and the generated sample.
            FileInfo myFI = new FileInfo(Path.Combine(tmpDir, name + ".xsd"));
            File.WriteAllText( myFI.FullName, Utils.ReplaceKeys(Resources.wsSchema, parms) );
            filesToArchive.Add(myFI.Name);

            // Write the WSDL sub-schema for type definitions
            FileInfo typeSchemaFile = new FileInfo(Path.Combine(tmpDir, name + "1.xsd"));
            // The raw type schema must be on disk before the schema set below loads it from this
            // file path.
            File.WriteAllText(typeSchemaFile.FullName, typeSchemaXml);
            filesToArchive.Add(typeSchemaFile.Name);

            // Write the XML sample file using the WSDL sub-schema for types
            FileInfo xmlSample = new FileInfo(Path.Combine(tmpDir, name + ".xml"));
            // The sample name is recorded before the file is written; if generation fails the
            // exception propagates, so packaging never runs.
            filesToArchive.Add(xmlSample.Name);

            // A null encoding lets XmlTextWriter use its default encoding; the finally block
            // closes the writer on every path.
            XmlTextWriter textWriter = new XmlTextWriter(xmlSample.FullName, null);
            try
            {

                textWriter.Formatting = System.Xml.Formatting.Indented;
                XmlSchemaSet inputSchemaSet = new XmlSchemaSet();
                // Loading from the file just written means the sample is generated from exactly
                // the type schema that goes into the package.
                inputSchemaSet.Add(null, typeSchemaFile.FullName);

                // The root dfs:myFields declares the dfs and tns prefixes explicitly so the
                // generated child elements can use them.
                textWriter.WriteStartElement("dfs", "myFields", INFOPATH_DFS_NS);
                textWriter.WriteAttributeString("xmlns", "dfs", null, INFOPATH_DFS_NS);
                textWriter.WriteAttributeString("xmlns", "tns", null, tns);

                // queryFields holds a sample instance of the request element, which is named after
                // the connection itself in the tns namespace.
                textWriter.WriteStartElement("queryFields", INFOPATH_DFS_NS);
                Microsoft.Xml.XMLGen.XmlSampleGenerator generator = new Microsoft.Xml.XMLGen.XmlSampleGenerator(inputSchemaSet,
                    new XmlQualifiedName(name, tns));
                // Both limits are set to 1 so the generator writes a single occurrence of
                // repeating content and a single list item.
                generator.MaxThreshold = 1;
                generator.ListLength = 1;
                generator.WriteXml(textWriter);
                textWriter.WriteEndElement();

                // dataFields holds a sample of the response element, whose name is the connection
                // name plus "Response".
                textWriter.WriteStartElement("dataFields", INFOPATH_DFS_NS);
                Microsoft.Xml.XMLGen.XmlSampleGenerator fieldGenerator = new Microsoft.Xml.XMLGen.XmlSampleGenerator(inputSchemaSet,
                    new XmlQualifiedName(name + "Response", tns));
                fieldGenerator.MaxThreshold = 1;
                fieldGenerator.ListLength = 1;
                fieldGenerator.WriteXml(textWriter);
                textWriter.WriteEndElement();

                // Closes the dfs:myFields root after both sections.
                textWriter.WriteEndElement();
                textWriter.Flush();
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                textWriter.Close();
            }
        }

        #endregion

        /// <summary>
        /// Concatenates one SP_FIELD_TEMPLATE line per column in list order; an empty list yields
        /// an empty string.
        /// </summary>
        private string getFields(List<string> fields)
        {
            StringBuilder temp = new StringBuilder();
            foreach (string field in fields)
            {
                temp.Append(SP_FIELD_TEMPLATE.Replace("{{SPFieldName}}", field));
            }
            return temp.ToString();
        }

        /// <summary>
        /// Replaces every [%WorkstationID%] token with the local machine name at packaging time.
        /// </summary>
        private string replaceConnStringTokens(string s)
        {
            return s.Replace("[%WorkstationID%]", System.Environment.MachineName);
        }

        /// <summary>
        /// Doubles embedded double quotes so the name stays inside one "..." identifier, for
        /// example a"b becomes a""b; null is returned unchanged.
        /// </summary>
        private static string quoteIdentifier(string identifier)
        {
            return identifier == null ? identifier : identifier.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Backtick counterpart of quoteIdentifier: a`b becomes a``b.
        /// </summary>
        private static string quoteMySqlIdentifier(string identifier)
        {
            return identifier == null ? identifier : identifier.Replace("`", "``");
        }

        /// <summary>
        /// Builds the SELECT text for ADO and ADORaw connections. Columns keep their given order
        /// and each one is aliased to its Utils.SafeXmlNodeName form. The finished statement is
        /// passed through SecurityElement.Escape so it fits inside the commandText XML attribute,
        /// which turns each quote into &amp;quot;.
        /// </summary>
        private string buildSelectStatement(DataConnection dc)
        {
            // build the order string
            string orderBy = "";
            // The double-quoted ORDER BY clause is built up front; the MySQL branch below ignores
            // it and builds a backtick version.
            if (dc.orderColumn != null && dc.orderColumn.Length > 0)
            {
                orderBy = " order by \"" + quoteIdentifier(dc.orderColumn) + "\"";
            }
            // Example for ADO: columns Id and Name, table Orders and order Name give SELECT "Id"
            // as "Id","Name" as "Name" FROM "Orders" as "Orders" order by "Name", before escaping.
            if (dc.type.Equals("ADO"))
            {
                string temp = "";
                int iColumn = 0;
                foreach (string column in dc.columns)
                {
                    if (iColumn > 0) { temp += ","; }
                    temp += "\"" + quoteIdentifier(column) + "\" as \"" + Utils.SafeXmlNodeName(column) + "\"";
                    iColumn++;
                }
                // In the ADO form the table alias is the quoted table name itself, not its
                // SafeXmlNodeName form.
                return SecurityElement.Escape("SELECT " + temp + " FROM \"" + quoteIdentifier(dc.table) + "\" as \"" + quoteIdentifier(dc.table) + "\"" + orderBy);

            }
            else
            {
                // The dialect is chosen by searching the lower-cased server text, so "mysql" or
                // "oracle" anywhere in it, in any case, changes the quoting.
                string db = dc.server.ToLower();
                string temp = "SELECT ";
                int iColumn = 0;
                // MySQL style uses backticks for columns, table, aliases and the order column.
                if (db.Contains("mysql"))
                {
                    foreach (string column in dc.columns)
                    {
                        if (iColumn > 0) { temp += ","; }
                        temp += "`" + quoteMySqlIdentifier(column) + "` as `" + Utils.SafeXmlNodeName(column) + "`";
                        iColumn++;
                    }
                    temp += " FROM `" + quoteMySqlIdentifier(dc.table) + "` as `" + Utils.SafeXmlNodeName(dc.table) + "`";
                    if (dc.orderColumn != null && dc.orderColumn.Length > 0)
                    {
                        temp += " order by `" + quoteMySqlIdentifier(dc.orderColumn) + "`";
                    }
                }
                else
                {
                    foreach (string column in dc.columns)
                    {
                        if (iColumn > 0) { temp += ","; }
                        temp += "\"" + quoteIdentifier(column) + "\" as \"" + Utils.SafeXmlNodeName(column) + "\"";
                        iColumn++;
                    }
                    // Without "oracle" the table gets a quoted SafeXmlNodeName alias; with
                    // "oracle" the table has no alias, and in both cases the double-quoted order
                    // clause follows.
                    if (!db.Contains("oracle"))
                    {
                        temp += " FROM \"" + quoteIdentifier(dc.table) + "\" as \"" + Utils.SafeXmlNodeName(dc.table) + "\"" + orderBy;
                    }
                    else
                    {
                        temp += " FROM \"" + quoteIdentifier(dc.table) + "\"" + orderBy;
                    }
                }
                // An empty column list leaves "SELECT " directly followed by FROM; no check is
                // made for it.
                return SecurityElement.Escape(temp);
            }
        }

        /// <summary>
        /// Return customized XML for the custom controls in the form view.
        /// </summary>
        /// <param name="fv"></param>
        /// <param name="dp"></param>
        /// <returns></returns>
        private string ProcessCustomControls( FormView fv, DeploymentProfile dp )
        {
            // Starts at the view's top level with no parent group, so controls there are rendered
            // inline unless they are attachments.
            return innerProcessCustomControls(fv.Elements, dp, null);
        }

        /// <summary>
        /// Recursively renders custom controls into view XSL. Plain controls are emitted inline.
        /// Attachments and controls inside a repeating group emit an xsl:apply-templates call, and
        /// their template body goes into AttachmentCustomControls or RepeatingCustomControls. Only
        /// the immediate parent group decides whether a control counts as repeating.
        /// </summary>
        private string innerProcessCustomControls(IList<FormElement> elements, DeploymentProfile dp, FormGroup parent)
        {
            StringBuilder retVal = new StringBuilder();
            // A repeating group nested inside a non-repeating group still counts, because each
            // recursive call passes the nearest group as parent.
            bool parentRepeating = parent != null && parent.repeating;

            foreach (FormElement fe in elements)
            {
                // Groups add no markup of their own; their children are processed with the group
                // as the new parent.
                if (fe is FormGroup) {
                    retVal.Append(innerProcessCustomControls(((FormGroup)fe).Elements, dp, (FormGroup)fe));
                } else if (fe is FormCustomControl) {
                    FormCustomControl fcc = (FormCustomControl)fe;
                    // Every custom control receives the solution name and the deployment variants
                    // before it is rendered, since processCustomControl is called afterwards.
                    fcc.SolutionName = this.SolutionName;
                    fcc.DeploymentVariants = dp.DeploymentVariants;
                    log.Debug("Processing custom control: " + fe.ToString());
                    if (fe is FormControl_WorkflowParticipant) {
                        ((FormControl_WorkflowParticipant)fe).processdefinitionname = this.ProcessDefinitionName;
                    } else if (fe is FormControl_Query) {
                        FormControl_Query fcq = (FormControl_Query)fe;
                        // Only query controls with datasourcetype "0" whose datasource names a
                        // connection loaded in ProcessForm are considered for rewriting.
                        if (fcq.datasourcetype.Equals("0") && dataConnections.ContainsKey(fcq.datasource))
                        {
                            DataConnection dc = dataConnections[fcq.datasource];
                            // A query to an SPList connection that has neither "list=" nor
                            // "select=" is treated as a bare filter and wrapped in the full list
                            // syntax.
                            if (dc.type.Equals("SPList") && !fcq.query.Contains("list=") && !fcq.query.Contains("select="))
                            {
                                string querypath = fcq.query;
                                // Example: connection Staff with columns Name and Email and query
                                // Dept='A' becomes list=Staff;select=Name,Email;filter=Dept='A'.
                                fcq.query = "list=" + dc.name + ";select=";
                                bool first = true;
                                foreach (string col in dc.columns)
                                {
                                    if (!first) { fcq.query += ","; } 
                                    first = false;
                                    fcq.query += col;
                                }
                                fcq.query += ";filter=" + querypath;
                            }
                        }
                    }

                    // An attachment's template selects only the last step of its binding. Example:
                    // my:myFields/my:Files/my:Doc gives my:Doc.
                    if (fe is FormControl_Attachment)
                    {
                        string binding = fcc.binding;
                        string lastNode = binding.Substring(binding.LastIndexOf("/") + 1);
                        if (parentRepeating)
                        {
                            // Substring skips the first 13 characters, which removes a leading
                            // "/my:myFields/" from grpbinding. Example: /my:myFields/my:G with
                            // node my:Doc gives my:G/my:Repeating_Content/my:Doc.
                            lastNode = parent.grpbinding.Substring("my:myFields".Length + 2) + "/my:Repeating_Content/" + lastNode;
                        }
                        retVal.Append("<xsl:apply-templates select=\"" + lastNode + "\" mode=\"_2\" />");
                        AttachmentCustomControls.Append(processAttachmentCustomControl(fcc, lastNode, parentRepeating));
                    }
                    else if (parentRepeating)
                    {
                        // The inline part only applies templates in mode _2 to the group's
                        // Repeating_Content; the control's actual markup goes into
                        // RepeatingCustomControls.
                        retVal.Append("<xsl:apply-templates select=\"" + parent.grpbinding.Substring("my:myFields".Length + 2) + "/my:Repeating_Content\" mode=\"_2\" />");
                        RepeatingCustomControls.Append(processRepeatingCustomControl(fcc, parent));
                    }
                    else
                    {
                        // A control outside any repeating group, and not an attachment, is
                        // rendered directly in the view.
                        retVal.Append(fcc.processCustomControl());
                    }
                }
            }
            return retVal.ToString();
        }

        /// <summary>
        /// Wraps the control's markup in a match template. In a repeating group it uses
        /// RepeatCustomControl with the full row path as RepeatingGroup; otherwise it uses
        /// AttachmentCustomControl with the bare node name as AttachmentMatch.
        /// </summary>
        private string processAttachmentCustomControl(FormCustomControl fcc, string matchString, bool repeating)
        {
            Hashtable parms = new Hashtable();
            // The repeating case relies on matchString already containing the Repeating_Content
            // path built by the caller.
            if (repeating)
            {
                parms.Add("RepeatingGroup", matchString);
                parms.Add("RepeatingCustomControl", fcc.processCustomControl());
                return Utils.ReplaceKeys(Resources.RepeatCustomControl, parms);
            }
            else
            {
                parms.Add("AttachmentCustomControl", fcc.processCustomControl());
                parms.Add("AttachmentMatch", matchString);
                return Utils.ReplaceKeys(Resources.AttachmentCustomControl, parms);
            }
        }

        /// <summary>
        /// Produces the RepeatCustomControl template for a non-attachment control in a repeating
        /// group.
        /// </summary>
        private string processRepeatingCustomControl(FormCustomControl fcc, FormGroup parent)
        {
            Hashtable parms = new Hashtable();
            parms.Add("RepeatingCustomControl", fcc.processCustomControl());
            // Uses the same 13-character strip as the caller, so this match path equals the
            // apply-templates select emitted inline, for example my:G/my:Repeating_Content.
            parms.Add("RepeatingGroup", parent.grpbinding.Substring("my:myFields".Length + 2) + "/my:Repeating_Content");
            return Utils.ReplaceKeys(Resources.RepeatCustomControl, parms);
        }

        #region ".xsn compression"

        /// <summary>
        /// Packs the listed files, taken relative to tmpDir, into a cabinet at name; passing null
        /// target names keeps each file's own name inside the archive.
        /// </summary>
        private void PackageCAB(string tmpDir, List<string> filesToArchive, string name)
        {
            log.Debug("ENTER: PackageCAB");

            // CabInfo wraps the .xsn path, and PackFiles creates the cabinet there in one call.
            var xsnFileInfo = new CabInfo(name);
            xsnFileInfo.PackFiles(tmpDir, filesToArchive, null);

            log.Debug("EXIT: PackageCAB");
        }

        #endregion

        /// <summary>
        /// Maps an image source to a local file path. "Upload/" sources resolve against the web
        /// application, and FileUploader.ashx sources resolve through Utils.getImagesDirectory with
        /// the image key. Any other form, or an uploader URL missing either value, returns null.
        /// </summary>
        private string getImagePath(string imgSource)
        {
            string retVal = null;

            // files uploaded via the FormDesigner are copied into this location
            // upon building a project.
            if (imgSource.StartsWith("Upload/"))
            {
                // Depends on HttpContext.Current, so this branch only works while a web request is
                // being served.
                retVal = Path.Combine(HttpContext.Current.Server.MapPath(null), imgSource);
            }
            else if (imgSource.StartsWith("FileUploader.ashx?"))
            {
                /* strategy: 
                     * get the name of the file and the imagekey separately with a routine to split
                     * then use those to locate the file via the image key.
                     */
                // the url is in the form of 'FileUploader.ashx?imageKey=<key>&name=<file name>'
                // separate the values
                string imageKey = null;
                string imageFileName = null;
                char[] sep1 = { '&' };
                char[] sep2 = { '=' };
                // Splits the query string on '&' and each part on '='. Keys match without regard
                // to case, and values are used exactly as they appear in the URL.
                string[] parms = imgSource.Substring("FileUploader.ashx?".Length).Split(sep1);
                foreach (string p in parms)
                {
                    string[] kvp = p.Split(sep2);
                    // Parts with no '=' or more than one '=' are ignored, so a value containing
                    // '=' is never picked up.
                    if (kvp.Length == 2)
                    {
                        // If a key appears more than once, the last occurrence wins.
                        if (kvp[0].ToLower().Equals("imagekey"))
                        {
                            imageKey = kvp[1];
                        }
                        else if (kvp[0].ToLower().Equals("name"))
                        {
                            imageFileName = kvp[1];
                        }
                    }
                }
                // safety check, in case for some reason these weren't included.
                if (imageKey != null && imageFileName != null)
                {
                    // Example: FileUploader.ashx?imageKey=k1&name=logo.png resolves to logo.png
                    // inside the directory Utils.getImagesDirectory returns for k1.
                    retVal = Path.Combine(Utils.getImagesDirectory(imageKey), imageFileName);
                }
            }

            return retVal;
        }
    }

}

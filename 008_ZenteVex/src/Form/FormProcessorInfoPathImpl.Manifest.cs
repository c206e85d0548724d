#region Using directives

using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ZenteVex.Core;
using ZenteVex.SharePoint.Impl;
using StructureMap;
using System.Data;
using System.Web;
using System.IO.Compression;
using ZenteVex.SVCore;
using System.Text;
using System.ServiceModel;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using System.Security.Cryptography;
using System.Reflection;
using Talberen.Solution;

using System.Resources;
using System.Diagnostics;
using RaltaFen.DataAccessLayer;

#endregion

namespace ZenteVex.Form
{
    public partial class FormProcessorInfoPathImpl : IFormProcessor
    {

        #region Private Methods

        // Process the manifest, generating in the process a number of scripts from
        // the XPath-style expressions contained in the manifest
        private XmlDocument ProcessManifest(bool theExpand, ISolutionModel theSolutionModel)
        {
            trace_logger.Entering();
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Start(MethodBase.GetCurrentMethod().DeclaringType.ToString() + "."
                    + MethodBase.GetCurrentMethod().Name);
            }
            

            int count = 0;
            string mfile;
            XmlDocument manifestDoc;

            try
            {
                // Load the manifest file
                mfile = directory + "manifest.xsf";
                manifestDoc = new XmlDocument();
                manifestDoc.PreserveWhitespace = true;
                manifestDoc.Load(mfile);
                System.Xml.XmlNodeList allNodes;


                // set the solution version
                System.Xml.XmlNode solutionNode;
                XmlNamespaceManager xsfNsMgr = LoadXmlNamespace(manifestDoc);
                solutionNode = manifestDoc.SelectSingleNode("/xsf:xDocumentClass", xsfNsMgr);
                if (solutionNode != null && solutionNode.Attributes["solutionVersion"] != null)
                {
                    this.solutionVersion = solutionNode.Attributes["solutionVersion"].Value;
                }
                else
                {
                    string msgSolutionVersionNotFound = rm.GetString("Form.FormProcessorInfoPathImp.SolutionVersionNotFound");
                    throw new Exception(msgSolutionVersionNotFound);
                }

                if (solutionNode != null && solutionNode.Attributes["designerType"] != null)
                {
                    this.isComposerForm = solutionNode.Attributes["designerType"].Value.Equals("talberen");
                }
                else
                {
                    this.isComposerForm = false;
                }

                // first read field packs
                if (isComposerForm)
                {
                    fieldPacks = new Hashtable();
                    allNodes = manifestDoc.SelectNodes("//xsf:extensions/xsf:extension[@name='FieldPackExtensions']/xsf2:fieldPack", xsfNsMgr);
                    foreach (XmlNode fieldPackNode in allNodes)
                    {
                        string fpname = fieldPackNode.Attributes["name"].Value;
                        string fpguid = fieldPackNode.Attributes["guid"].Value;
                        string fpmajorVersion = fieldPackNode.Attributes["majorVersion"].Value;
                        logger.Debug("Processing field pack: " + fpname + " guid=" + fpguid + ", majorVersion=" + fpmajorVersion);
                        fieldPacks[fpguid] = fpmajorVersion;
                    }
                }
                // Get the schema file used by the form
                allNodes = manifestDoc.SelectNodes("//xsf:documentSchemas/xsf:documentSchema", xsfNsMgr);
                foreach (XmlNode node in allNodes)
                {
                    // The last schema wins unless one is marked rootSchema="yes", which stops the
                    // loop. If the manifest lists no schemas, schemaFile keeps its earlier value.
                    schemaFile = node.Attributes["location"].Value;
                    if (node.Attributes["rootSchema"] != null
                        && node.Attributes["rootSchema"].Value == "yes")
                        break;
                }
                // The schema location attribute holds "namespace location" separated by a space;
                // the namespace keeps the trailing space. With no space, IndexOf gives -1, so the
                // namespace is empty and the whole value stays the file name.
                schemaNamespace = schemaFile.Substring(0, schemaFile.IndexOf(" ") + 1);
                schemaFile = schemaFile.Substring(schemaFile.IndexOf(" ") + 1);

                // Get the XML template file used by the form
                System.Xml.XmlNode templateNode;
                templateNode = manifestDoc.SelectSingleNode("//xsf:fileNew/xsf:initialXmlDocument", xsfNsMgr);
                templateFile = templateNode.Attributes["href"].Value;
                XmlDocument templateDoc = new XmlDocument();
                // Load the template XML as a string so that it can be compared in the publish client
                // Do this before GetString is called, since GetString will strip out attributes such as rdf:about
                string templateStr = SVUtility.ReadFile(directory + templateFile);
                this.templateXml = templateStr;
                templateDoc.LoadXml(templateStr);
                // The raw text is stored first and then overwritten with the normalised form from
                // GetString; templateDoc must be loaded from the raw text before that call.
                this.templateXml = SVUtility.GetString(templateDoc);
                // Get the sample data file used by the form
                templateNode = manifestDoc.SelectSingleNode("//xsf:property[@name='fileType' and @value='sampleData']", xsfNsMgr);
                if (templateNode != null && templateNode.ParentNode != null && templateNode.ParentNode.ParentNode != null
                    && templateNode.ParentNode.ParentNode.Attributes != null
                    && templateNode.ParentNode.ParentNode.Attributes["name"] != null)
                {
                    this.sampleDataFile = templateNode.ParentNode.ParentNode.Attributes["name"].Value;
                }

                // Get the upgrade transform (if any) used by the form
                templateNode = manifestDoc.SelectSingleNode("//xsf:documentVersionUpgrade/xsf:useTransform", xsfNsMgr);
                upgradeFile = (templateNode == null ? "" : templateNode.Attributes["transform"].Value);

                // Get the view files used by the form
                templateNode = manifestDoc.SelectSingleNode("//xsf:views", xsfNsMgr);
                defaultViewName = templateNode.Attributes["default"].Value;

                // load default views from zentevex generator against actual solution model
                // ginormous hack to get around sequencing issue with formprocessing from
                // sharepointweb class
                viewFiles = new FormViewCollection(defaultViewName, theSolutionModel);

                foreach (XmlNode node in templateNode.ChildNodes)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        string viewName = node.Attributes["name"].Value;
                        XmlNode transformNode = node.SelectSingleNode("xsf:mainpane/@transform", xsfNsMgr);
                        string viewFile = directory + transformNode.Value;
                        string viewCssFile = viewFile.Substring(0, viewFile.LastIndexOf(".")) + ".css";
                        string viewCaption = node.Attributes["caption"].Value;
                        viewFiles.AddView(new FormView(viewFile, viewName, viewCssFile, viewCaption));
                        count++;
                    }
                }


                // Add each of the data objects to a data objects collection
                ArrayList listDataObjects = new ArrayList();
                templateNode = manifestDoc.SelectSingleNode("//xsf:dataObjects", xsfNsMgr);
                // sharepoint data adapters aren't required
                if (templateNode != null)
                {
                    // Get the data object factory (default value or by plugin)
                    IFormDataObjectFactory fdof = (IFormDataObjectFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IFormDataObjectFactory));

                    // Create a data object for each data object in the manifest
                    foreach (XmlNode node in templateNode.ChildNodes)
                    {
                        IFormDataObject fdo = fdof.Create(node, xsfNsMgr, this.directory);
                        if (fdo != null)
                        {
                            listDataObjects.Add(fdo);
                        }
                    }
                }
                formDataObjects = new FormDataObjectCollection(listDataObjects);

                // If we need to expand the manifest, generate the javascript expressions,
                // write them out to svcustomform.js, and update the manifest.
                if (theExpand)
                {
                    // If the form contains a block of script in the main file
                    // extract it and store it in a separate file so that it will
                    // be included automatically when the HTML file is generated.
                    templateNode = manifestDoc.SelectSingleNode("//xsf:scripts", xsfNsMgr);
                    if (templateNode != null)
                    {
                        XmlNodeList scriptNodes = templateNode.SelectNodes("xsf:script", xsfNsMgr);
                        if (scriptNodes != null)
                        {
                            for (int i = 0; i < scriptNodes.Count; i++)
                            {
                                XmlNode scriptNode = scriptNodes[i];
                                if (scriptNode.Attributes["src"] != null)
                                {
                                    string scriptName = scriptNode.Attributes["src"].Value;
                                    System.String scriptContents = SVUtility.ReadFile(directory + scriptName);
                                    string startScript = "==ZenteVexBeginScript==";
                                    int idx = scriptContents.IndexOf(startScript);
                                    
                                    // in custom form, the JavaScript comments could start with javascript comments
                                    // please see the bug fixing for rss feeds and gui-cast
                                    int idx2 = scriptContents.IndexOf("//==ZenteVexEndScript==");
                                    if(idx2.Equals(-1))
                                        idx2 = scriptContents.IndexOf("==ZenteVexEndScript==");
                                    if (idx != -1 && idx2 != -1)
                                    {
                                        // The extracted script starts just after the begin marker
                                        // and ends just before the end marker. If the end marker
                                        // comes before the begin marker, the length is negative
                                        // and Substring throws.
                                        int extractLength = idx2 - idx - startScript.Length;
                                        string userCustomJavascript = scriptContents.Substring(idx + startScript.Length, extractLength);
                                        // Each script with both markers overwrites
                                        // svcustomform.js, so only the last such script's block
                                        // survives.
                                        SVUtility.WriteFile(directory + "svcustomform.js", userCustomJavascript);
                                    }
                                }
                            }
                        }
                    }

                    // Get the main file as an XML document
                    XmlDocument mainDoc = new XmlDocument();
                    mainDoc.LoadXml(SVUtility.ReadFile(directory + schemaFile));

                    // Assumption #1! - The top level node in the main file defines the namespace
                    // that the application uses for it's own schema-defined elements.
                    XmlNode assumedTopLevelSchemaElement = mainDoc.FirstChild.NextSibling;
                    string prefix = "";
                    int pos = assumedTopLevelSchemaElement.Name.IndexOf(":");
                    if (pos != -1)
                        prefix = assumedTopLevelSchemaElement.Name.Substring(0, pos);

                    // Find all repeating sections
                    XmlNamespaceManager repeatNamespaceMgr = FormUtility.LoadXmlNamespace(mainDoc);
                    // With no prefix on the root, elements are matched by local name instead.
                    allNodes = mainDoc.SelectNodes("//" + (prefix.Length > 0 ? prefix + ":element" : "*[local-name()='element']") + "[@maxOccurs='unbounded']", repeatNamespaceMgr);

                    // Find the node in our main template and generate the XPath for this node
                    ArrayList rs = new ArrayList();
                    if (allNodes.Count > 0)
                    {
                        // Assumption #2! - We assume that the namespace prefix used
                        // to define repeating sections (at the start of the form creation
                        // process) is the same as the prefix used in the template.

                        // Now for each repeating section, find that node in the template (rt),
                        // and determine the local path within the document (i.e. relative to
                        // the top level element of the template.)
                        XmlNamespaceManager tmplNamespaceMgr = FormUtility.LoadXmlNamespace(templateDoc);
                        foreach (XmlNode node in allNodes)
                        {
                            if (isComposerForm)
                            {
                                // get the parent node name that consists of "default" or fo:flow content that requires resolution 
                                string nodeName = node.Attributes["ref"].Value;
                                string segment = "/" + nodeName;

                                // For composer forms the template is searched by the parent
                                // element name, and the path is built as ancestors + parent + ref.
                                // Sections whose parent is not in the template are dropped without
                                // notice.
                                string parentNodeName = locateParentElementNodeName(node);
                                XmlNode tn = templateDoc.SelectSingleNode("//" + parentNodeName, tmplNamespaceMgr);

                                // try to resolve the parent node through the definition of "default" or fo:flow context
                                if (tn != null)
                                {
                                    // add top level 
                                    segment = "/" + tn.Name + segment;

                                    // this loop will gather the remaining path below top level
                                    tn = tn.ParentNode;
                                    // The walk stops at the document node, so a template root
                                    // "my:a" with child "my:b" gives "/my:a/my:b".
                                    while (tn != null && tn.NodeType != XmlNodeType.Document)
                                    {
                                        segment = "/" + tn.Name + segment;
                                        tn = tn.ParentNode;
                                    }

                                    // add fully formed path to the array
                                    rs.Add(segment);
                                }
                            }

                            else if (node.Attributes["ref"] != null)
                            {
                                System.String nodeName = node.Attributes["ref"].Value;
                                XmlNode tn = templateDoc.SelectSingleNode("//" + nodeName, tmplNamespaceMgr);
                                if (tn != null)
                                {
                                    System.String segment = "/" + tn.Name;
                                    tn = tn.ParentNode;
                                    while (tn != null && tn.NodeType != XmlNodeType.Document)
                                    {
                                        segment = "/" + tn.Name + segment;
                                        tn = tn.ParentNode;
                                    }
                                    rs.Add(segment);
                                }
                            }
                        }
                        // Sorting places a shorter path before any longer path it prefixes; later
                        // code still picks the longest prefix explicitly.
                        rs.Sort();
                    }

                    System.String sampleData = SVUtility.ReadFile(directory + sampleDataFile);
                    // The prefix and top-level name are read from the first element "<" and the
                    // first ":" after it in the raw text; declarations and comments are skipped.
                    int nameBegin = sampleData.IndexOf("<");
                    while (nameBegin != -1 && nameBegin + 1 < sampleData.Length
                        && (sampleData[nameBegin + 1] == '?' || sampleData[nameBegin + 1] == '!'))
                        nameBegin = sampleData.IndexOf("<", nameBegin + 1);
                    if (nameBegin != -1)
                    {
                        int prefixEnd = sampleData.IndexOf(":", nameBegin);
                        if (prefixEnd != -1)
                        {
                            myPrefix = sampleData.Substring(nameBegin + 1, prefixEnd - nameBegin - 1);
                            int nameEnd = sampleData.IndexOfAny(new char[] { ' ', '>' }, prefixEnd);
                            if (nameEnd != -1)
                            {
                                // Example: "<my:myFields xmlns:my=..." gives myPrefix "my" and
                                // topLevelElement "myFields".
                                topLevelElement = sampleData.Substring(prefixEnd + 1, nameEnd - (prefixEnd + 1));
                            }
                        }
                    }

                    string calculatedJavascriptString = "";

                    // Create the calculated field javascript
                    allNodes = manifestDoc.SelectNodes("/xsf:xDocumentClass/xsf:calculations/xsf:calculatedField", xsfNsMgr);
                    if (allNodes != null && allNodes.Count > 0)
                    {
                        // Extract all of the calculated fields and order them so that the
                        // calculations are performed in the correct order (that is, fields
                        // that depend upon other calculated fields can be calculated after
                        // the fields that they depend upon.
                        StringWriter sbCalculatedJavascript = new StringWriter();
                        sbCalculatedJavascript.WriteLine("var SVFormInternalCalculations =");
                        sbCalculatedJavascript.WriteLine("[");

                        ArrayList refs = new ArrayList();

                        // For each calculated field, extract the important pieces of information
                        // and put them into an array for later
                        for (int i = 0; i < allNodes.Count; i++)
                        {
                            XmlNode node = allNodes[i];

                            if (node.Attributes["target"] != null && node.Attributes["expression"] != null)
                            {
                                string target = node.Attributes["target"].Value;
                                string sortit = target;
                                string f = node.Attributes["expression"].Value;
                                string refresh = "onChange";
                                if (node.Attributes["refresh"] != null)
                                    refresh = node.Attributes["refresh"].Value;

                                // Remove the entire path, so that we're left with just the target target
                                int slashPos = sortit.LastIndexOf("/");
                                if (slashPos != -1)
                                    sortit = sortit.Substring(slashPos + 1);

                                // Get the list of fields that this calculated field references,
                                // which we'll use to order the calculated fields in the right, evaluation order
                                System.String pref = f;
                                // A reference must be followed by a character other than a word
                                // character, "-" or "/", or by the end of the expression. A name
                                // followed by "/" is not counted as a dependency.
                                Match m = Regex.Match(pref, "(" + myPrefix + ":[\\w_\\-]+)(?:[^\\w_\\-/]|$)");
                                ArrayList theRefs = new ArrayList();
                                for (; m.Success; m = m.NextMatch())
                                {
                                    theRefs.Add(m.Groups[1].Value);
                                }

                                // The entry layout is [0] last path step used for matching, [1]
                                // full target, [2] expression, [3] referenced names, [4] refresh
                                // mode. Later loops index by these positions.
                                refs.Add(new object[] { sortit, target, f, theRefs, refresh });
                            }
                        }

                        // To ensure that there are not circular dependencies in the calculated
                        // field list, keep track of the MD5 hash value of the list. If this hash
                        // is found again, we've got circular references.
                        Hashtable sequenceTable = new Hashtable();

                        // Initially start at the beginning of the list of calculated fields.
                        for (int i = 0; i < refs.Count; )
                        {
                            bool foundit = false;


                            // Go throug the reference list, find a field that the current field depends upon.
                            // referenced.
                            object[] first = (object[])refs[i];
                            ArrayList t = (ArrayList)first[3];
                            for (int j = 0, len = t.Count; j < len; j++)
                            {
                                string fref = (string)t[j];
                                for (int k = i + 1; k < refs.Count; k++)
                                {
                                    object[] current = (object[])refs[k];
                                    if (fref == (System.String)current[0])
                                    {
                                        // We've found one! Move it, so that it comes before
                                        // the calculated field that needs it.
                                        refs.RemoveAt(k);
                                        refs.Insert(i, current);

                                        // Break, set a flag, and restart
                                        foundit = true;
                                        break;
                                    }
                                }
                                if (foundit)
                                    break;
                            }
                            if (!foundit)
                            {
                                i++;
                            }
                            else
                            {
                                // In order to check for circular dependencies, calculate an
                                // MD5 hash of the current sequence of calculated fields
                                StringWriter sb = new StringWriter();
                                for (int k = 0, length = refs.Count; k < length; k++)
                                {
                                    object[] current = (object[])refs[k];
                                    sb.Write((System.String)current[0]);
                                }
                                // Including i makes the key the pair (order, position). Seeing the
                                // same pair twice means the reordering is looping, which happens
                                // only with a circular dependency.
                                sb.Write(i);
                                sb.Close();
                                logger.Info("About to compute MD5 for form calculations.");
                                byte[] b = Encoding.UTF8.GetBytes(sb.ToString());
                                MD5 md = new MD5CryptoServiceProvider();
                                byte[] hash = md.ComputeHash(b);
                                string md5val = Convert.ToBase64String(hash);
                                logger.Info("Computed MD5 for form calculations.");

                                // Throw an exception if a circular dependency if detected.
                                if (sequenceTable[md5val] != null)
                                {
                                    logger.Error("Circular calculation dependency detected.");
                                    throw new Exception(rm.GetString("Form.FormDefaultImpl.CircularDependency"));
                                }

                                // Each reorder adds a key, so for acyclic input the table grows
                                // with the number of moves.
                                sequenceTable[md5val] = 1;
                            }
                        }

                        //Now for each calculated field, generate the javascript field definitions

                        for (int i = 0, length = refs.Count; i < length; i++)
                        {
                            object[] current = (object[])refs[i];
                            string target = (System.String)current[1];
                            string f = (System.String)current[2];
                            string refresh = (System.String)current[4];



                            // Fix up the xpath expression used for obtaining data from the form.
                            // This is a hack, since we can't do it when the expression value is
                            // first obtained (because we can't count on the order of the children
                            // within the node), but it's not too big of a deal.
                            System.String getdom = "xdXDocument:GetDOM\\(['\"]([^'\"]+)['\"]\\)";
                            // The GetDOM rewrite must run before the bare get-DOM() removal below,
                            // or secondary-source references would lose their data source name.
                            f = Regex.Replace(f, getdom, new MatchEvaluator(ReplaceGetDOM));

                            // Remove GetDOM by itself, since this is handled by the code that replaces
                            // document() with GetDOM above.
                            f = f.Replace("xdXDocument:get-DOM()", "");

                            f = f.Replace("xdDate:Today()", "SVDateToday()");
                            f = f.Replace("xdDate:Now()", "SVDateToday()");
                            System.String cleaned_f = ProcessCalculatedField(target, f);

                            System.String reptarg = "";
                            for (int j = 0; j < rs.Count; j++)
                            {
                                System.String rstr = (System.String)rs[j];
                                // This reads the field this.target, not the local target.
                                // ProcessCalculatedField is assumed to set it, so the call above
                                // must come first. The longest repeating-section path that
                                // prefixes it becomes the entry's repeating context, or "" if none
                                // does.
                                if (this.target.IndexOf(rstr) == 0 && rstr.Length > reptarg.Length)
                                    reptarg = (System.String)rs[j];
                            }

                            sbCalculatedJavascript.Write("\t{repeating:\"" + reptarg + "\", xpath:\"" + this.target + "\", f:\"" + cleaned_f + "\", refresh:\"" + refresh + "\"}");
                            // The separator compares against allNodes.Count, not refs.Count. If
                            // any calculatedField lacks target or expression, the output ends with
                            // a trailing comma.
                            if (i < allNodes.Count - 1)
                                sbCalculatedJavascript.WriteLine(",");
                            else
                                sbCalculatedJavascript.WriteLine("");

                        }
                        sbCalculatedJavascript.WriteLine("];");
                        sbCalculatedJavascript.Close();
                        calculatedJavascriptString = sbCalculatedJavascript.ToString();
                    }

                    string actionJavascriptString = "";

                    // Create the action javascript
                    allNodes = manifestDoc.SelectNodes("/xsf:xDocumentClass/xsf:domEventHandlers/xsf:domEventHandler", xsfNsMgr);
                    if (allNodes != null && allNodes.Count > 0)
                    {
                        bool writtenit = false;

                        StringWriter sbActionJavascript = new StringWriter();
                        sbActionJavascript.WriteLine("var SVFormInternalRules = [");
                        // Go through each of the action's defined for this form
                        for (int i = 0; i < allNodes.Count; i++)
                        {
                            XmlNode node = allNodes[i];
                            System.String match = node.Attributes["match"].Value;

                            XmlNodeList rsActionNodes = node.SelectNodes("xsf:ruleSetAction", xsfNsMgr);
                            for (int j = 0; j < rsActionNodes.Count; j++)
                            {
                                XmlNode action = rsActionNodes[j];
                                System.String ruleset = action.Attributes["ruleSet"].Value;
                                // The rule set name is inserted into the XPath as-is, so a name
                                // containing an apostrophe makes the query invalid.
                                XmlNode ruleSetNode = manifestDoc.SelectSingleNode("//xsf:ruleSets/xsf:ruleSet[@name='" + ruleset + "']", xsfNsMgr);
                                if (ruleSetNode != null)
                                {
                                    // Go through each of the rules within the rule set
                                    XmlNodeList ruleNodes = ruleSetNode.SelectNodes("xsf:rule", xsfNsMgr);

                                    foreach (XmlNode ruleNode in ruleNodes)
                                    {
                                        // A rule with no isEnabled attribute counts as enabled.
                                        if (ruleNode.Attributes["isEnabled"] == null || ruleNode.Attributes["isEnabled"].Value == "yes")
                                        {
                                            System.String c_f = "";
                                            if (ruleNode.Attributes["condition"] != null)
                                            {
                                                c_f = ruleNode.Attributes["condition"].Value;
                                                // The condition attribute may hold GetDOM with
                                                // entity-encoded quotes, so both the &quot; and
                                                // apostrophe forms are rewritten.
                                                System.String getdom = "xdXDocument:GetDOM\\(&quot;([^&]+)&quot;\\)";
                                                c_f = Regex.Replace(c_f, getdom, new MatchEvaluator(ReplaceGetDOM));
                                                getdom = "xdXDocument:GetDOM\\('([^']+)'\\)";
                                                c_f = Regex.Replace(c_f, getdom, new MatchEvaluator(ReplaceGetDOM));

                                                System.String xdutilmatch = "xdUtil:Match\\(";
                                                if (System.Text.RegularExpressions.Regex.IsMatch(c_f, xdutilmatch))
                                                {
                                                    c_f = System.Text.RegularExpressions.Regex.Replace(c_f, xdutilmatch, new MatchEvaluator(ReplaceXDUtilMatch));
                                                }
                                                System.String notmatch = "not\\(";
                                                if (System.Text.RegularExpressions.Regex.IsMatch(c_f, notmatch))
                                                {
                                                    c_f = System.Text.RegularExpressions.Regex.Replace(c_f, notmatch, new MatchEvaluator(ReplaceNot));
                                                }
                                                System.String truestr = "string\\(true\\(\\)\\)";
                                                if (System.Text.RegularExpressions.Regex.IsMatch(c_f, truestr))
                                                {
                                                    c_f = System.Text.RegularExpressions.Regex.Replace(c_f, truestr, new MatchEvaluator(ReplaceTrueString));
                                                }
                                                System.String falsestr = "string\\(false\\(\\)\\)";
                                                if (System.Text.RegularExpressions.Regex.IsMatch(c_f, falsestr))
                                                {
                                                    c_f = System.Text.RegularExpressions.Regex.Replace(c_f, falsestr, new MatchEvaluator(ReplaceFalseString));
                                                }
                                                // This general string(...) rewrite must come after
                                                // the true/false cases, which it would otherwise
                                                // match first.
                                                System.String mystr = "string\\(([^)]+)\\)";
                                                if (System.Text.RegularExpressions.Regex.IsMatch(c_f, mystr))
                                                {
                                                    c_f = System.Text.RegularExpressions.Regex.Replace(c_f, mystr, new MatchEvaluator(ReplaceString));
                                                }
                                                

                                            }
                                            XmlNodeList assignNodes = ruleNode.SelectNodes("xsf:assignmentAction", xsfNsMgr);
                                            if (assignNodes != null)
                                            {
                                                foreach (XmlNode assignNode in assignNodes)
                                                {
                                                    System.String target_f = assignNode.Attributes["targetField"].Value;

                                                    System.String f = assignNode.Attributes["expression"].Value;
                                                    System.String getdom = "xdXDocument:GetDOM\\(&quot;([^&]+)&quot;\\)";
                                                    f = Regex.Replace(f, getdom, new MatchEvaluator(ReplaceGetDOM));

                                                    getdom = "xdXDocument:GetDOM\\(['\"]([^'\"]+)['\"]\\)";
                                                    f = Regex.Replace(f, getdom, new MatchEvaluator(ReplaceGetDOM));

                                                    // ProcessCalculatedField is called with the event's
                                                    // match path as context, so relative paths in the
                                                    // assignment resolve against the triggering node.
                                                    f = ProcessCalculatedField(match, f);

                                                    f = f.Replace("xdXDocument:get-DOM()", "");
                                                    f = f.Replace("xdDate:Today()", "SVDateToday()");
                                                    f = f.Replace("xdDate:Now()", "SVDateToday()");

                                                    // writtenit puts a comma between entries across all
                                                    // handlers and rule sets, so the array has no
                                                    // trailing comma.
                                                    if (writtenit) sbActionJavascript.WriteLine(",");
                                                    sbActionJavascript.Write("{ match:\"" + match + "\", target:\"" + target_f + "\", f:\"" + f + "\", condition: \"" + SVUtility.ScriptEncode(c_f) + "\" }");
                                                    writtenit = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        sbActionJavascript.WriteLine("");
                        sbActionJavascript.WriteLine("];");

                        sbActionJavascript.Close();
                        actionJavascriptString = sbActionJavascript.ToString();
                    }
                    XmlNodeList validationNodes = manifestDoc.SelectNodes("//xsf:customValidation/xsf:errorCondition/@expression", xsfNsMgr);
                    if (validationNodes != null)
                    {
                        foreach (XmlNode vnode in validationNodes)
                        {
                            // Rewrites ":NN:\"" to ":NN\"" in validation expressions, for example
                            // ":30:\"" becomes ":30\"". This changes manifestDoc, which is saved
                            // below.
                            vnode.Value = Regex.Replace(vnode.Value, "(?<min>:\\d{2}):\"", "${min}\"");
                        }
                    }

                    string cvjs_string = "";

                    // Create the javascript for custom validations
                    validationNodes = manifestDoc.SelectNodes("//xsf:customValidation/xsf:errorCondition", xsfNsMgr);
                    // SelectNodes returns an empty list rather than null, so the validation array
                    // is always written, possibly as an empty "[ ];".
                    if (validationNodes != null)
                    {
                        bool writtenit = false;

                        StringWriter sbCustomValidationJavascript = new StringWriter();
                        sbCustomValidationJavascript.WriteLine("var SVFormCustomValidations = [");
                        foreach (XmlNode vnode in validationNodes)
                        {
                            string match = vnode.Attributes["match"].Value;
                            // expressionContext and shortMessage (when errorMessage exists) must
                            // be present; a missing one throws NullReferenceException.
                            string expressionContext = vnode.Attributes["expressionContext"].Value;
                            string expression = vnode.Attributes["expression"].Value;
                            string shortMessage = "";
                            string longMessage = "";
                            XmlNode msgNode = vnode.SelectSingleNode("xsf:errorMessage", xsfNsMgr);
                            if (msgNode != null)
                            {
                                shortMessage = msgNode.Attributes["shortMessage"].Value;
                                longMessage = msgNode.InnerText;
                            }

                            string getdom = "xdXDocument:GetDOM\\(&quot;([^&]+)&quot;\\)";
                            expression = Regex.Replace(expression, getdom, new MatchEvaluator(ReplaceGetDOM));
                            getdom = "xdXDocument:GetDOM\\(['\"]([^'\"]+)['\"]\\)";
                            expression = Regex.Replace(expression, getdom, new MatchEvaluator(ReplaceGetDOM));

                            expression = ProcessCalculatedField(match, expression);
                            expression = expression.Replace("xdXDocument:get-DOM()", "");
                            if (writtenit) sbCustomValidationJavascript.WriteLine(",");
                            sbCustomValidationJavascript.Write("{ match:\"" + match + "\", expressionContext:\"" + expressionContext + "\", f:\"" + expression + "\", shortMessage: \"" + SVUtility.ScriptEncode(shortMessage) + "\", message: \"" + SVUtility.ScriptEncode(longMessage) + "\" }");
                            writtenit = true;
                        }
                        sbCustomValidationJavascript.WriteLine("];");
                        sbCustomValidationJavascript.Close();
                        cvjs_string = sbCustomValidationJavascript.ToString();
                    }

                    fields = new Hashtable();
                    allNodes = manifestDoc.SelectNodes("//xsf:fields/xsf:field", xsfNsMgr);
                    if (allNodes != null)
                    {
                        foreach (XmlNode node in allNodes)
                        {
                            // Maps each field name to its node path; a duplicate name keeps the
                            // last one.
                            fields[node.Attributes["name"].Value] = node.Attributes["node"].Value;
                        }
                    }

                    // These members are set only in expand mode; otherwise they keep their earlier
                    // values.
                    repeatingSections = rs;
                    calculatedJavascript = calculatedJavascriptString;
                    actionJavascript = actionJavascriptString;
                    customValidationsJavascript = cvjs_string;


                    // The manifest is written back only when expanding, so the validation edits
                    // above persist only then.
                    manifestDoc.Save(mfile);
                }
            }
            catch (Exception runtimeE)
            {
                throw runtimeE;
            }
            if (timer_logger.IsDebugEnabled)
            {
                SVTimerManager.Stop();
            }
            trace_logger.Exiting();
            return manifestDoc;
        }

        private string ReplaceSum(Match m)
        {
            string expression = m.Groups[1].ToString();

            // Relative paths are anchored under the current target field; paths starting with "/"
            // are used as is. For example "a" with target "/my:f/my:x" gives "/my:f/my:x/a".
            return ("SVSum('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }

        private string ReplaceRound(Match m)
        {
            string expression = m.Groups[1].ToString();

            // The argument goes through SVNz before round.
            return ("round(SVNz('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "'))");
        }
        private string ReplaceMin(Match m)
        {
            string expression = m.Groups[1].ToString();

            return ("SVMin('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }
        private string ReplaceMax(Match m)
        {
            string expression = m.Groups[1].ToString();

            return ("SVMax('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }
        private string ReplaceNz(Match m)
        {
            string expression = m.Groups[1].ToString();

            return ("SVNz('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }
        private string ReplaceAvg(Match m)
        {
            string expression = m.Groups[1].ToString();

            return ("SVAvg('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }
        private string ReplaceDateToday(Match m)
        {
            // The captured group is unused; the result is always "SVDateToday()".
            string expression = m.Groups[1].ToString();

            return "SVDateToday()";
        }
        private string ReplaceCount(Match m)
        {
            string expression = m.Groups[1].ToString();

            return ("SVCount('" +
            SVUtility.ScriptEncode((!expression.StartsWith("/") ? target + "/" : "") +
            expression) + "')");
        }

        private string ReplaceSubstring(Match m)
        {
            string expression = m.Groups[1].ToString();

            // Entity-encoded quotes are decoded before splitting so quoted arguments that contain
            // commas stay whole.
            expression = expression.Replace("&quot;", "\"");
            string[] values = SVUtility.SplitQuoted(expression, true);

            StringWriter s = new StringWriter();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0)
                    s.Write(",");
                s.Write("'");
                s.Write(SVUtility.ScriptEncode(values[i]));
                s.Write("'");
            }
            s.Close();

            // Each argument is quoted as a script string. The target itself is not script-encoded,
            // unlike in the other helpers.
            return ("SVSubString('" + target + "', " + s.ToString() + ")");
        }
        #endregion
    }
}

/*
 * Publishes solution packages and form templates to the SharePoint site of the current request,
 * and records what they contain in the workflow database. publishSolution saves the uploaded
 * package, opens it through SolutionFactory and derives a process name. For form solutions it
 * builds and publishes the form, then stamps site and list identifiers into the workflow XML,
 * uploads the process definition, applies name templates, stores web-service and caching details,
 * and finally stores the package itself. CreateOfflineForm unpacks a cabinet form template, keeps
 * a single view, adds an SVSiteUrl field to the schema, template and sample data, and repacks it.
 * Each database helper opens its own WFContext connection under a database impersonator and closes
 * it in a finally block.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using Talberen.Solution;
using Microsoft.SharePoint;
using ZenteVex.SharePoint.Impl;
using Microsoft.SharePoint.WebControls;
using ZenteVex.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.WorkFlow;
using ZenteVex.Core;
using System.Security;
using Microsoft.SharePoint.Utilities;
using System.Data.SqlClient;
using ZenteVex.SVCore;

namespace WFServices
{
    public partial class WFServices : System.Web.Services.WebService
    {
        /// <summary>
        /// Works on a fresh copy of the template, so theForm is only read. It expands the cabinet
        /// into a new folder, edits the manifest, view transforms, schema, template XML and sample
        /// XML there, and repacks the folder into a cabinet named like the input. It returns those
        /// cabinet bytes, or null when the manifest has no xsf:views node. The working folder is
        /// deleted before returning on both paths.
        /// </summary>
        private byte[] CreateOfflineForm(string theForm)
        {
            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Form: {0}", theForm);
            }

            byte[] bdata = null;
            FileInfo info = new FileInfo(theForm);

            String file = info.Name;
            // A GUID subfolder gives every call its own extraction folder. The trailing backslash
            // lets later lines append a bare file name, as in dir + "manifest.xsf".
            String dir = tempDir + "\\" + Guid.NewGuid().ToString() + "\\";

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Expand Dir: {0}", dir);
            }

            DirectoryInfo info2 = new DirectoryInfo(dir);
            if (!info2.Exists)
            {
                logger.Info("About to create the directory.");
                Directory.CreateDirectory(dir);
            }

            // For extrac32, /e extracts every file, /l names the destination folder and /y
            // suppresses overwrite prompts. The destination comes before the cabinet path.
            String args = string.Format("/y /e /l  \"{0}\" \"{1}\"", dir, theForm);
            System.Diagnostics.Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.FileName = "extrac32";
            proc.StartInfo.Arguments = args;
            proc.StartInfo.CreateNoWindow = true;
            proc.Start();
            // Standard output is read to the end before WaitForExit so the child process cannot
            // stall on a full output pipe while this thread waits for it.
            String output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Output: {0}", output);
            }

            XmlDocument doc = new XmlDocument();
            // A null resolver stops Load from fetching any external DTD or entity that the
            // manifest refers to.
            doc.XmlResolver = null;
            doc.Load(dir + "manifest.xsf");

            XmlNamespaceManager nsm = LoadXmlNamespace(doc);

            XmlNode views = doc.SelectSingleNode("//xsf:views", nsm);
            if (views != null)
            {
                logger.Info("Found the 'xsf:views' node.");

                // The manifest's current default view is kept as the last fallback for the view
                // choice below.
                String defaultView = views.Attributes["default"].Value;

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Default View: {0}", defaultView);
                }

                String view = null;
                XmlNodeList viewNodes = views.SelectNodes("xsf:view", nsm);

                // The removal loop further down reads viewFiles[i] for viewNames[i], so the two
                // lists pair up by position only while every view has a mainpane.
                ArrayList viewNames = new ArrayList();
                ArrayList viewFiles = new ArrayList();

                foreach (XmlNode view2 in viewNodes)
                {
                    String viewName = view2.Attributes["name"].Value;



                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("View Name: {0}", viewName);
                    }

                    viewNames.Add(viewName);

                    XmlNode mainPane = view2.SelectSingleNode("xsf:mainpane", nsm);
                    if (mainPane != null)
                    {
                        String transform = mainPane.Attributes["transform"].Value;

                        viewFiles.Add(transform);

                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Transform: {0}", transform);
                        }
                    }
                }

                // The view to keep is chosen in this order: the offline view name, then the
                // pre-process view name, then the existing default. For example, views {A,
                // PreProcess} with default A keep PreProcess.
                foreach (String viewName in viewNames)
                {
                    if (viewName == "ZenteVexOfflineView")
                    {
                        logger.Info("Found the 'ZenteVexOfflineView'.");
                        view = viewName;
                        break;
                    }
                }

                if (view == null)
                {
                    foreach (String viewName in viewNames)
                    {
                        if (viewName == "ZenteVexPreProcessView")
                        {
                            logger.Info("Found the 'ZenteVexPreProcessView'.");
                            view = viewName;
                            break;
                        }
                    }
                }

                if (view == null)
                {
                    logger.Info("Set to the default view.");
                    view = defaultView;
                }

                // The default attribute is replaced rather than edited, so it moves to the end of
                // the views element's attribute list.
                views.Attributes.Remove(views.Attributes["default"]);
                XmlAttribute defAttr = doc.CreateAttribute("default");
                defAttr.Value = view;
                views.Attributes.Append(defAttr);

                // Each view other than the chosen one loses its xsf:view node, its xsf:file entry
                // and its transform file on disk. The chosen view keeps its transform, but ActiveX
                // object elements are stripped from it.
                for (int i = 0; i < viewNames.Count; i++)
                {
                    String viewName = (String)viewNames[i];
                    if (viewName != view)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("About to remove the '{0}' view.", viewName);
                        }

                        // Removal matches on the name attribute. If two views share a name, only
                        // the first match is removed on each pass.
                        XmlNode viewNode = doc.SelectSingleNode("//xsf:view[@name='" + viewName + "']", nsm);
                        if (viewNode != null)
                        {
                            viewNode.ParentNode.RemoveChild(viewNode);
                        }

                        viewNode = doc.SelectSingleNode("//xsf:file[@name='" + (String)viewFiles[i] + "']", nsm);
                        if (viewNode != null)
                        {
                            viewNode.ParentNode.RemoveChild(viewNode);
                        }

                        // GetPathInFolder throws ArgumentException when a transform name such as
                        // "..\x.xsl" resolves outside dir, so manifest entries cannot reach files
                        // elsewhere.
                        File.Delete(GetPathInFolder(dir, (String)viewFiles[i]));
                    }
                    else
                    {
                        XmlDocument temp = new XmlDocument();
                        temp.XmlResolver = null;
                        temp.Load(GetPathInFolder(dir, (String)viewFiles[i]));

                        XmlNamespaceManager nsm2 = LoadXmlNamespace(temp);

                        // The path has no prefix, so under XPath 1.0 it matches only object
                        // elements that are in no namespace.
                        XmlNodeList activeX = temp.SelectNodes("//object[@class='xdActiveX']", nsm2);
                        foreach (XmlNode active in activeX)
                        {
                            active.ParentNode.RemoveChild(active);
                        }

                        String xml = SVUtility.GetString(temp, true);
                        SVUtility.WriteFile(GetPathInFolder(dir, (String)viewFiles[i]), xml);
                    }
                }

                // Picks the package file whose name ends in ".xsd". contains() finds ".xsd", and
                // an empty substring-after means the first occurrence is at the end. So
                // "myschema.xsd" matches, but "a.xsd.bak" does not.
                XmlNode manifest = doc.SelectSingleNode("/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[contains(@name, '.xsd') and substring-after(@name, '.xsd') = '']", nsm);
                String xsdFile = manifest.Attributes["name"].Value;

                XmlNodeList manifestNodes = doc.SelectNodes("/xsf:xDocumentClass/xsf:package/xsf:files/xsf:file[contains(@name, '.xml') and substring-after(@name, '.xml') = '']", nsm);
                String xmlFile = null;
                String sampleFile = null;
                // An .xml entry flagged with the sampleData fileType becomes sampleFile, and any
                // other .xml entry becomes xmlFile. If several qualify, the last one in document
                // order wins.
                foreach (XmlNode manifestNode in manifestNodes)
                {
                    if (manifestNode.SelectSingleNode("xsf:fileProperties/xsf:property[@name='fileType' and @value='sampleData']", nsm) != null)
                    {
                        sampleFile = manifestNode.Attributes["name"].Value;
                    }
                    else
                    {
                        xmlFile = manifestNode.Attributes["name"].Value;
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Sample Data XML: {0}", sampleFile);
                    logger.Debug("Template XML: {0}", xmlFile);
                }

                manifestNodes = doc.SelectNodes("//xsf:dataObjects/xsf:dataObject", nsm);
                foreach (XmlNode dataObject in manifestNodes)
                {
                    // Every dataObject whose initOnLoad is "yes" is switched to "no". Other values
                    // and missing attributes are left unchanged.
                    XmlAttribute initOnLoad = dataObject.Attributes["initOnLoad"];
                    if (initOnLoad != null && initOnLoad.Value == "yes")
                    {
                        initOnLoad.Value = "no";
                    }
                }

                // The manifest is turned into a string now because doc is reloaded next with the
                // schema, then the template, then the sample. All four strings are written to disk
                // together at the end.
                String newManifest = SVUtility.GetString(doc, false);

                doc.Load(GetPathInFolder(dir, xsdFile));

                // hashTable is passed to LoadXmlNamespace and then read as a prefix-to-namespace
                // map, for "xsd" here and for "my" in the template and sample steps.
                Hashtable hashTable = new Hashtable();
                nsm = LoadXmlNamespace(doc, hashTable);

                // When missing, a global xsd:element SVSiteUrl of type xsd:string is appended to
                // the schema root. The next block adds a minOccurs="0" reference to it, so
                // instance documents without the field remain valid.
                manifest = doc.SelectSingleNode("/xsd:schema/xsd:element[@name='SVSiteUrl']", nsm);
                if (manifest == null)
                {
                    logger.Info("Element 'SVSiteURL' was not found.  About to add.");
                    manifest = doc.SelectSingleNode("/xsd:schema", nsm);
                    XmlNode myNode = doc.CreateElement("xsd:element", (String)hashTable["xsd"]);
                    XmlAttribute nodeAttr = doc.CreateAttribute("name");
                    nodeAttr.Value = "SVSiteUrl";
                    myNode.Attributes.Append(nodeAttr);
                    nodeAttr = doc.CreateAttribute("type");
                    nodeAttr.Value = "xsd:string";
                    myNode.Attributes.Append(nodeAttr);
                    manifest.AppendChild(myNode);
                    logger.Info("Added element 'SVSiteURL'.");
                }

                // The path starts at any top-level element's complexType, and SelectSingleNode
                // takes the first sequence found in document order.
                manifest = doc.SelectSingleNode("/xsd:schema/xsd:element/xsd:complexType/xsd:sequence/xsd:element[@ref='my:SVSiteUrl']", nsm);
                if (manifest == null)
                {
                    logger.Info("Sequence element 'SVSiteURL' was not found.  About to add.");
                    manifest = doc.SelectSingleNode("/xsd:schema/xsd:element/xsd:complexType/xsd:sequence", nsm);
                    XmlNode myNode = doc.CreateElement("xsd:element", "http://www.w3.org/2001/XMLSchema");
                    XmlAttribute nodeAttr = doc.CreateAttribute("ref");
                    nodeAttr.Value = "my:SVSiteUrl";
                    myNode.Attributes.Append(nodeAttr);
                    nodeAttr = doc.CreateAttribute("minOccurs");
                    nodeAttr.Value = "0";
                    myNode.Attributes.Append(nodeAttr);
                    manifest.AppendChild(myNode);
                    logger.Info("Added sequence element 'SVSiteURL'.");
                }

                String newSchema = SVUtility.GetString(doc, false);

                doc.Load(GetPathInFolder(dir, xmlFile));
                nsm = LoadXmlNamespace(doc, hashTable);

                // my:SVSiteUrl is added with the current web's URL only when absent, so a value
                // already present in the template is left as it is.
                manifest = doc.SelectSingleNode("/my:myFields/my:SVSiteUrl", nsm);
                if (manifest == null)
                {
                    logger.Info("About to add 'my:SVSiteUrl' to the template.");

                    manifest = doc.SelectSingleNode("/my:myFields", nsm);
                    XmlNode myNode = doc.CreateElement("my:SVSiteUrl", (String)hashTable["my"]);
                    myNode.InnerText = SPControl.GetContextWeb(this.Context).Url;
                    manifest.AppendChild(myNode);

                    logger.Info("Added 'my:SVSiteUrl' to the template.");
                }

                String newTemplate = SVUtility.GetString(doc, false);

                doc.Load(GetPathInFolder(dir, sampleFile));
                nsm = LoadXmlNamespace(doc, hashTable);

                // The sample data gets the same treatment as the template: the URL is added only
                // when the element is missing.
                manifest = doc.SelectSingleNode("/my:myFields/my:SVSiteUrl", nsm);
                if (manifest == null)
                {
                    logger.Info("About to add 'my:SVSiteUrl' to the sample.");

                    manifest = doc.SelectSingleNode("/my:myFields", nsm);
                    XmlNode myNode = doc.CreateElement("my:SVSiteUrl", (String)hashTable["my"]);
                    myNode.InnerText = SPControl.GetContextWeb(this.Context).Url;
                    manifest.AppendChild(myNode);

                    logger.Info("Added 'my:SVSiteUrl' to the sample.");
                }

                String newSample = SVUtility.GetString(doc, false);

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("New Manifest: {0}", newManifest);
                    logger.Debug("New Template: {0}", newTemplate);
                    logger.Debug("New Sample: {0}", newSample);
                    logger.Debug("New Schema XSD: {0}", newSchema);
                }

                // The files are written only after all four strings have been built. Each path
                // except the manifest goes through GetPathInFolder.
                SVUtility.WriteFile(dir + "manifest.xsf", newManifest);
                SVUtility.WriteFile(GetPathInFolder(dir, xmlFile), newTemplate);
                SVUtility.WriteFile(GetPathInFolder(dir, sampleFile), newSample);
                SVUtility.WriteFile(GetPathInFolder(dir, xsdFile), newSchema);

                // MakeCab packs dir into a cabinet named after the input file, and the bytes are
                // read back from the CAB subfolder under that same name.
                SVUtility.MakeCab(dir, file);
                bdata = SVUtility.ReadFileBinary(dir + "CAB\\" + file);
            }
            else
            {
                logger.Warn("Unknown InfoPath format.  The 'xsf:views' node could not be found.");
            }

            // Cleans up the temp files.
            DirectoryInfo directory = new DirectoryInfo(dir);
            // The recursive delete removes the extracted files and the CAB subfolder together.
            directory.Delete(true);

            trace_logger.Exiting();
            return bdata;
        }

        /// <summary>
        /// Writes the bytes into a newly created GUID folder under tempDir and returns the full
        /// file path. Because the folder is new, OpenOrCreate creates the file rather than writing
        /// over an existing one. theName is checked by GetPathInFolder, so a name like "..\x"
        /// throws.
        /// </summary>
        private string SaveFile(string theName, byte[] theFile)
        {
            string fileName = tempDir + "\\" + Guid.NewGuid().ToString();
            DirectoryInfo info = new DirectoryInfo(fileName);
            if (!info.Exists)
            {
                Directory.CreateDirectory(fileName);
            }

            fileName = GetPathInFolder(fileName, theName);
            using (FileStream output = new FileStream(fileName, FileMode.OpenOrCreate))
            {
                output.Write(theFile, 0, theFile.Length);
            }

            return fileName;
        }

        /// <summary>
        /// Returns the full path of theName inside theFolder, or throws ArgumentException if the
        /// path escapes it. For example, folder C:\t\g with "a\b.xml" gives C:\t\g\a\b.xml. With
        /// "..\x" it gives C:\t\x, which fails the prefix test. The separator added first keeps a
        /// sibling such as C:\t\g2 from passing that test. A rooted theName replaces the folder in
        /// Path.Combine and is rejected unless it lies inside.
        /// </summary>
        private static string GetPathInFolder(string theFolder, string theName)
        {
            string baseDir = Path.GetFullPath(theFolder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, theName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(string.Format("The file name '{0}' points outside of its folder.", theName));
            }
            return fullPath;
        }

        /// <summary>
        /// Returns 0 without doing anything when HasPublishPermission is false. Otherwise it
        /// returns the id from publishing the form, replaced by the uploaded definition's id when
        /// the upload result begins with a digit. Any exception is logged and rethrown to the
        /// caller.
        /// </summary>
        [WebMethod]
        public int publishSolution(string context, string solutionName, byte[] solutionFile, Boolean readOnly, Boolean asyncPreProcess, String theWorkflowGraphicPackage)
        {
            SPSecurity.CodeToRunElevated workDelegate = null;

            trace_logger.Entering();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Context: {0}", context);
                logger.Debug("Form Name: {0}", solutionName);
                logger.Debug("Read Only: {0}", readOnly);
                logger.Debug("Async: {0}", asyncPreProcess);
            }

            int PID = 0;
            try
            {
                if (HasPublishPermission())
                {
                    if (workDelegate == null)
                    {
                        workDelegate = delegate
                        {
                            SPWeb web = SPControl.GetContextWeb(this.Context);
                            // The package is saved under tempDir, while its contents are expanded
                            // into a separate GUID folder under the system temp path. Both are
                            // removed at the end of the delegate.
                            String tempFile = SaveFile("solution.wssln", solutionFile);

                            String tempFolder = Path.GetTempPath() + Guid.NewGuid().ToString();
                            System.Collections.Hashtable properties = new System.Collections.Hashtable();
                            properties["SPSite"] = web.Url;

                            ISolutionModel objSolutionModel = SolutionFactory.Create(tempFolder, tempFile);
                            String solutionXMLPath = objSolutionModel.GetSolutionXMLPath();
                            String solutionXML = File.ReadAllText(solutionXMLPath, Encoding.GetEncoding("utf-8"));
                            String wfFilePath = objSolutionModel.GetLaunchableWorkflowPath();
                            String workflowXML = File.ReadAllText(wfFilePath);


                            // The workflow text is parsed from UTF-8 bytes in a MemoryStream
                            // positioned at 0. The null resolver blocks external resources, and
                            // PreserveWhitespace keeps the original layout in the uploaded
                            // definition.
                            byte[] arr = Encoding.GetEncoding("utf-8").GetBytes(workflowXML);
                            Stream streamWrite = new MemoryStream(arr);
                            XmlTextWriter xmlWriter = new XmlTextWriter(streamWrite, Encoding.UTF8);
                            XmlTextReader reader = new XmlTextReader(streamWrite);
                            reader.XmlResolver = null;

                            XmlDocument nDoc = new XmlDocument();
                            nDoc.PreserveWhitespace = true;
                            nDoc.Load(reader);

                            // The Process element carries the list name (SPDoc), display name,
                            // site ids, list type and status. These are overwritten below before
                            // the upload.
                            XmlNode Process = nDoc.SelectSingleNode("/HomeNet/Process");

                            string processName = string.Empty;
                            string spDoc = string.Empty;

                            // Forms use SPDoc, then Name, then the package file name with ".wssln"
                            // removed, so "Leave.wssln" gives "Leave". Documents use SPDoc, then
                            // the file name. Any other solution type leaves processName empty.
                            if (objSolutionModel.SolutionType == SolutionType.Forms)
                            {
                                processName = Process.Attributes["SPDoc"].Value;

                                if (string.IsNullOrEmpty(processName))
                                {
                                    processName = Process.Attributes["Name"].Value;
                                    if (string.IsNullOrEmpty(processName))
                                    {
                                        processName = solutionName.Replace(".wssln", "");
                                    }
                                }
                            }
                            else if (objSolutionModel.SolutionType == SolutionType.Documents)
                            {
                                processName = Process.Attributes["SPDoc"].Value;
                                if (string.IsNullOrEmpty(processName))
                                {
                                    processName = solutionName.Replace(".wssln", "");
                                }
                            }

                            String zenteVexOfflineFormReference = "";

                            if (objSolutionModel.SolutionType.Equals(SolutionType.Forms))
                            {

                                // The package produces an .xsn in a temp file, which is read back
                                // into memory and published as processName + ".xsn". The call also
                                // returns the offline form reference that is saved with the
                                // package row at the end.
                                String ifOutputFile = processName + ".xsn";
                                String ifTempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString()) + ".xsn";
                                objSolutionModel.CreateInfoPathFile(ifTempFile);

                                FileInfo ifInfoFile = new FileInfo(ifTempFile);
                                byte[] ifInfoFileContent = new byte[ifInfoFile.Length];
                                using (var ifInfoFileStream = ifInfoFile.OpenRead())
                                {
                                    ifInfoFileStream.Read(ifInfoFileContent, 0, ifInfoFileContent.Length);
                                }
                                PID = publishForm_internal(context, ifOutputFile, ifInfoFileContent, readOnly, null, null, asyncPreProcess, out zenteVexOfflineFormReference);
                                System.IO.File.Delete(ifTempFile);

                                // An empty Name is filled with processName, so the search
                                // configuration text below resolves to the same name.
                                if (string.IsNullOrEmpty(Process.Attributes["Name"].Value))
                                {
                                    Process.Attributes["Name"].Value = processName;
                                }
                            }

                            // The current web and site collection ids and the final list name are
                            // stamped into the workflow before it is uploaded.
                            Process.Attributes["SPSiteGUID"].Value = web.ID.ToString();
                            Process.Attributes["SPSiteCollectionGUID"].Value = web.Site.ID.ToString();
                            Process.Attributes["SPDoc"].Value = processName;

                            SPList list = null;
                            // The list is looked up by title, and a missing list surfaces as an
                            // exception naming both the list and the site URL. spDoc holds the
                            // list GUID that keys the WSDL and caching rows.
                            try
                            {
                                list = web.Lists[processName];
                                spDoc = list.ID.ToString();
                            }
                            catch (Exception e)
                            {
                                logger.Info("Exception thrown (continuing): {0}", e.ToString());
                                throw new Exception(string.Format("An error occurred while accessing the list '{0}' at the site with URL '{1}'.\nError: {2}", processName, web.Url, e.Message));
                            }
                            // The list's BaseTemplate is stored as its integer value, and Status
                            // is set to the Released enum name.
                            Process.Attributes["SPListType"].Value = ((int)list.BaseTemplate).ToString();
                            Process.Attributes["Status"].Value = WFDefinitionState.Released.ToString();
                            String spSiteExtensions = Process.Attributes["SPSiteExtensions"].Value;

                            // Each comma-separated entry in SPSiteExtensions leads to further
                            // uploads of this same definition through PublishSiteExtensions.
                            PublishSiteExtensions(nDoc, theWorkflowGraphicPackage, spSiteExtensions, web.Url, processName);

                            long newPDEID = 0;
                            // A result that starts with a digit is read as the new process id:
                            // "42" gives PID 42. A result starting with anything else leaves PID
                            // as the form publish set it. newPDEID becomes the key of the stored
                            // package row.
                            String commArg = this.uploadProcessDefinition_internal(web.Site.ID.ToString(), web.ID.ToString(), processName, processName, nDoc, theWorkflowGraphicPackage, out newPDEID);
                            if (commArg[0] >= '0' && commArg[0] <= '9')
                            {
                                PID = Convert.ToInt32(commArg);
                            }

                            // PublishAll writes every name template and None writes none. Any
                            // other value writes only the templates whose name has no row in the
                            // first table returned by retrieveNameTemplates.
                            NameTemplateOverwriteBehavior nameTemplateOverWrite = objSolutionModel.GetNameTemplateModel().OverwriteBehavior;
                            switch (nameTemplateOverWrite)
                            {
                                case NameTemplateOverwriteBehavior.PublishAll:
                                    foreach (NameTemplate objNameTemplate in objSolutionModel.GetNameTemplateModel().NameTemplates)
                                    {
                                        this.updateNameTemplate(0, objNameTemplate.Name, objNameTemplate.Template, objNameTemplate.SeedValue);
                                    }
                                    break;
                                case NameTemplateOverwriteBehavior.None:
                                    break;
                                default: //OverWriteNonMatchingOnly
                                    DataSet nameTemplatesDataSet = retrieveNameTemplates();
                                    DataTable DT = null;
                                    if (nameTemplatesDataSet != null)
                                    {
                                        DT = nameTemplatesDataSet.Tables[0];
                                    }
                                    if (DT != null)
                                    {
                                        DataRow[] rows = null;
                                        foreach (NameTemplate objNameTemplate in objSolutionModel.GetNameTemplateModel().NameTemplates)
                                        {
                                            // Single quotes are doubled for the DataTable.Select
                                            // filter, so O'Neil becomes 'O''Neil'. A null name is
                                            // matched as an empty string.
                                            rows = DT.Select("Name = '" + (objNameTemplate.Name ?? string.Empty).Replace("'", "''") + "'");
                                            if (rows == null || rows.Length <= 0)
                                            {
                                                this.updateNameTemplate(0, objNameTemplate.Name, objNameTemplate.Template, objNameTemplate.SeedValue);
                                            }
                                        }
                                    }
                                    break;
                            }

                            #region
                            //SAVE WEBSERVICE INFORMATION INTO DB
                            if (objSolutionModel.SolutionType == SolutionType.Forms)
                            {
                                // The Process Name, falling back to processName, is the process
                                // name stored with the WSDL and caching rows.
                                string searchConfigText = string.Empty;
                                if (Process.Attributes["Name"] != null)
                                {
                                    searchConfigText = Process.Attributes["Name"].Value;
                                }
                                if (string.IsNullOrEmpty(searchConfigText))
                                {
                                    searchConfigText = processName;
                                }

                                bool hasWebservices = false;
                                // WSDL files are saved only when third-party web services exist. A
                                // caching placeholder is created when there are web services or
                                // any transaction or query scripts.
                                if (objSolutionModel.GetThirdPartyWebservicesModel().Webservices.Count > 0)
                                {
                                    logger.Info("Solution is of forms type. Going to save WSDL Files into DB.");
                                    hasWebservices = true;
                                    SaveWSDLFiles(objSolutionModel.GetThirdPartyWebservicesModel().WSDLFilesDirectory, spDoc, searchConfigText);
                                }
                                else
                                {
                                    logger.Info("No third party webservice found");
                                }

                                if (!hasWebservices)
                                {
                                    if (objSolutionModel.GetTransactionScriptModel().TransactionScripts.Count > 0 || objSolutionModel.GetQueryScriptModel().QueryScripts.Count > 0)
                                    {
                                        hasWebservices = true;
                                    }
                                }
                                if (hasWebservices)
                                {
                                    SaveCachingDetails(spDoc, searchConfigText);
                                }
                            }
                            #endregion

                            // The package row is stored last, with the original uploaded bytes and
                            // the solution XML, and the temp locations are removed after it.
                            SaveSolutionFile(newPDEID, zenteVexOfflineFormReference, solutionName, solutionXML, solutionFile);
                            Directory.Delete(tempFolder, true);
                            File.Delete(tempFile);
                        };
                    }
                    // HasPublishPermission is checked under the caller's identity before the
                    // delegate runs through SVCoreUtility.RunWithElevatedPrivileges.
                    SVCoreUtility.RunWithElevatedPrivileges(workDelegate);
                }
            }
            catch (Exception ex)
            {
                // The exception is rethrown with its stack intact, and the Exiting trace is not
                // written on this path.
                logger.Info("Exception thrown (continuing): {0}", ex.ToString());
                throw;
            }
            trace_logger.Exiting();
            return PID;
        }

        /// <summary>
        /// Each non-blank, trimmed token triggers uploads to every site row returned by
        /// getContextSites. The result summarises the outcome: if "a" and "b" both succeed it
        /// returns " [+2]". If "a" reports site not found it returns " [Failed: a(site not
        /// found)]".
        /// </summary>
        private string PublishSiteExtensions(XmlNode nDoc, String theWorkflowImageXml, String SharePointSiteExtensions,
                        String SharePointList, String ProcessName)
        {
            string message = "";
            int tokenCount = 0;
            string sSharePointSiteExtensions = SharePointSiteExtensions;
            foreach (String sharePointSiteLocation in sSharePointSiteExtensions.Split(','))
            {
                String url = sharePointSiteLocation.Trim();
                tokenCount++;
                int tokenLength = url.Length;
                if (!tokenLength.Equals(0))
                {
                    try
                    {
                        // A null DataSet is reported as missing privilege, and an empty one as
                        // site not found. Both are recorded against the current token.
                        DataSet dataSet = (DataSet)getContextSites(new String[] { "", "", "" });
                        if (dataSet == null)
                        {
                            message = message + " " + url + "(Insufficent SharePoint Privilege)";
                        }
                        else
                        {
                            if (dataSet.Tables.Count > 0)
                            {
                                DataTable DT = dataSet.Tables[0];
                                DataRowCollection rows = DT.Rows;
                                foreach (DataRow row in rows)
                                {
                                    String siteID = ((String)row["ID"]);
                                    String siteCollectionID = ((String)row["SiteCollectionGUID"]);
                                    String retreturn = uploadProcessDefinition(siteCollectionID, siteID,
                                                        SharePointList,
                                                        ProcessName,
                                                        nDoc, theWorkflowImageXml);
                                    // An upload result whose first character is not a digit is
                                    // treated as error text and appended to the message.
                                    if (retreturn[0] < '0' | retreturn[0] > '9')
                                    {
                                        message = message + " " + url + "(" + retreturn + ")";
                                    }
                                }
                            }
                            else
                            {
                                message = message + " " + url + "(site not found)";
                            }
                        }
                        if (dataSet != null)
                        {
                            dataSet.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one token is recorded in the message, and the loop
                        // continues with the next token.
                        message = message + " " + url + "(" + ex.Message + ")";
                    }
                }
            }

            if (!message.Length.Equals(0))
            {
                message = " [Failed:" + message + "]";
            }
            else if (tokenCount > 0)
            {
                message = " [+" + tokenCount.ToString() + "]";
            }
            return message;
        }

        /// <summary>
        /// Stores one WSDL text under pstrServiceName for the list whose title is pstrProcessName
        /// on the context web. A caller without publish permission is only logged, and the method
        /// returns without error. The connection is closed in finally whenever one exists.
        /// </summary>
        [WebMethod]
        public void storeWebServiceDefinitions(string pstrProcessName, string pstrServiceName, string pstrWSDL)
        {
            trace_logger.Entering();
            logger.Info("Process/Form Name:" + pstrProcessName);

            WFContext objWFContext = new WFContext();
            try
            {
                logger.Info("Entered the try block");
                SPWeb web = SPControl.GetContextWeb(this.Context);
                if (HasPublishPermission())
                {
                    SPSecurity.CodeToRunElevated workDelegate = delegate
                    {
                        SPList list = null;
                        string listGuid = string.Empty;
                        try
                        {
                            list = web.Lists[pstrProcessName];
                            listGuid = list.ID.ToString();
                        }
                        catch (Exception e)
                        {
                            throw new Exception(string.Format("An error occurred while accessing the list '{0}' at the site with URL '{1}'.\nError: {2}", pstrProcessName, web.Url, e.Message));
                        }

                        // The impersonator's using scope covers only openConnection, and the later
                        // insert or update runs on the connection opened there.
                        objWFContext.setSqlConnection(sqlconnection);
                        using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                        {
                            objWFContext.openConnection();
                        }

                        logger.Info("Saving WSDL into DB for service: " + pstrServiceName);
                        WFProcessHelper.InsertOrUpdateWSDLInDB(objWFContext, pstrServiceName, listGuid, pstrProcessName, pstrWSDL);
                    };
                    SVCoreUtility.RunWithElevatedPrivileges(workDelegate);
                }
                else
                {
                    logger.Info("Calling user does not have publish permission!");
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogUtility.GetString(ex));
                throw;
            }
            finally
            {
                if (objWFContext.getConn() != null)
                {
                    objWFContext.closeConnection();
                }
            }
        }

        /// <summary>
        /// Save WSDL Files to DB.
        /// </summary>
        /// <param name="pstrWSDLDirectoryPath"> wsdl file directory path </param>
        /// <param name="pstrListGuid"> GUID of the List </param>
        /// <param name="pstrProcessName"> Process name</param>
        private void SaveWSDLFiles(string pstrWSDLDirectoryPath, string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("WSDLDirectoryPath:" + pstrWSDLDirectoryPath);
            logger.Info("ListGUid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);

            // Stores each *.wsdl file in the top level of the directory under its file name, such
            // as "Orders.wsdl", together with the list GUID and process name. All the files share
            // one connection, which is closed in finally.
            WFContext objWFContext = new WFContext();
            try
            {
                logger.Info("Entered the try block");
                DirectoryInfo objDirectoryInfo = new DirectoryInfo(pstrWSDLDirectoryPath);

                objWFContext.setSqlConnection(sqlconnection);
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    objWFContext.openConnection();
                }

                foreach (FileInfo wsFile in objDirectoryInfo.GetFiles("*.wsdl"))
                {
                    string strWSDL = File.ReadAllText(wsFile.FullName);

                    logger.Info("Going to save WSDL into DB");

                    WFProcessHelper.InsertOrUpdateWSDLInDB(objWFContext, wsFile.Name, pstrListGuid, pstrProcessName, strWSDL);
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogUtility.GetString(ex));
                throw;
            }
            finally
            {
                if (objWFContext.getConn() != null)
                {
                    objWFContext.closeConnection();
                }
            }
        }

        /// <summary>
        /// Method to save the caching whether enable or disable for a list.
        /// This meand create a placeholder for a cache list in the database if not created already.
        /// </summary>
        /// <param name="pstrListGuid"></param>
        /// <param name="pstrProcessName"></param>
        private void SaveCachingDetails(string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("ListGUid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);

            WFContext objWFContext = new WFContext();
            try
            {
                logger.Info("Entered the try block");
                objWFContext.setSqlConnection(sqlconnection);
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    objWFContext.openConnection();
                }

                // ManageCachingDetails performs the database work on the connection opened just
                // above.
                WFProcessHelper.ManageCachingDetails(objWFContext, pstrListGuid, pstrProcessName);
            }
            catch (Exception ex)
            {
                logger.Error(LogUtility.GetString(ex));
                throw;
            }
            finally
            {
                logger.Info("Going to close connection");
                if (objWFContext.getConn() != null)
                {
                    objWFContext.closeConnection();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Method to remove the cache list from the database in case cache is disabled
        /// </summary>
        /// <param name="pstrListGuid"></param>
        /// <param name="pstrProcessName"></param>
        private void RemoveCachingInformation(string pstrListGuid, string pstrProcessName)
        {
            trace_logger.Entering();
            logger.Info("ListGUid:" + pstrListGuid);
            logger.Info("ProcessName:" + pstrProcessName);

            WFContext objWFContext = new WFContext();


            try
            {
                logger.Info("Entered the try block");
                objWFContext.setSqlConnection(sqlconnection);
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    objWFContext.openConnection();
                }

                // RemoveCachingDetails performs the database work on the connection opened just
                // above.
                WFProcessHelper.RemoveCachingDetails(objWFContext, pstrListGuid, pstrProcessName);
            }
            catch (Exception ex)
            {
                logger.Error(LogUtility.GetString(ex));
                throw;
            }
            finally
            {
                logger.Info("Going to close connection");
                if (objWFContext.getConn() != null)
                {
                    objWFContext.closeConnection();
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Method to check whether the process has any third party web services.
        /// </summary>
        /// <param name="pobjWorkflow"></param>
        /// <returns></returns>
        private bool HasWebservices(XmlDocument pobjWorkflow)
        {
            trace_logger.Entering();
            bool pblnReturn = false;
            XmlNodeList objWebServices = null;
            // True when the workflow contains at least one TalberenWebServices/WebService node.
            objWebServices = pobjWorkflow.SelectNodes("//HomeNet/Process/TalberenWebServices/WebService");
            if (objWebServices != null && objWebServices.Count > 0)
            {
                pblnReturn = true;
            }
            logger.Info("Going to return:" + pblnReturn.ToString());
            trace_logger.Exiting();
            return pblnReturn;
        }

        /// <summary>
        /// Method to save the Solution File
        /// </summary>
        /// <param name="theProcessDefinitionID"></param>
        /// <param name="theFormReference"></param>
        /// <param name="theName"></param>
        /// <param name="theSolutionXML"></param>
        /// <param name="theFileContent"></param>
        private void SaveSolutionFile(long theProcessDefinitionID, String theFormReference, String theName, String theSolutionXML, Byte[] theFileContent)
        {
            // Inserts one WSSLN row per publish through a parameterised command. newPDEID stays 0
            // when the upload does not set it.
            trace_logger.Entering();
            string insertString = "INSERT INTO WSSLN(ProcessDefinitionID, FormReference, Name, SolutionXML, FileContent) VALUES";
            insertString += "(@ProcessDefinitionID, @FormReference, @Name, @SolutionXML, @FileContent)";
            WFContext objWFContext = new WFContext();
            try
            {
                objWFContext.setSqlConnection(sqlconnection);
                using (SVCoreUtility.GetDatabaseImpersonator(configuration))
                {
                    objWFContext.openConnection();
                }
                // The using block disposes the connection after the insert, and closeConnection in
                // finally still runs afterwards.
                using (SqlConnection conn = objWFContext.getConn())
                {
                    SqlCommand cmd = new SqlCommand(insertString, conn);

                    cmd.Parameters.Add(new SqlParameter("@ProcessDefinitionID", (Object)theProcessDefinitionID));
                    cmd.Parameters.Add(new SqlParameter("@FormReference", (Object)theFormReference));
                    cmd.Parameters.Add(new SqlParameter("@Name", (Object)theName));
                    cmd.Parameters.Add(new SqlParameter("@SolutionXML", (Object)theSolutionXML));
                    cmd.Parameters.Add(new SqlParameter("@FileContent", (Object)theFileContent));

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception thrown (continuing): {0}", ex.ToString());
                throw ex;
            }
            finally
            {
                objWFContext.closeConnection();
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Public entry point that publishes a form template and discards the offline form
        /// reference returned by publishForm_internal.
        /// </summary>
        [WebMethod]
        public int publishForm(string context, string formName, byte[] xsnFile, Boolean readOnly, String[] formMapKeys, String[] formMapValues, Boolean asyncPreProcess)
        {
            String outByVal = "";
            return publishForm_internal(context, formName, xsnFile, readOnly, formMapKeys, formMapValues, asyncPreProcess, out outByVal);
        }
    }
}

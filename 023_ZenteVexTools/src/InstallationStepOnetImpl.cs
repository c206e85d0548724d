/*
 * Rewrites an XML project file in place as one installation step. Unless it is in dry-run mode,
 * Install loads the whole file into an XmlDocument and appends two ListTemplate elements. It then
 * retargets the DWS configuration's Type 101 list, swaps in a new DWS module, and adds an FWS
 * module and an FWS configuration before writing the document back over the same path. The path
 * comes from a constructor or from the Filename property, and it must be set before Install is
 * called. A missing /Project/ListTemplates node stops the run before anything is written. A
 * missing DWS configuration or Type 101 list is only logged, and the later edits still go ahead.
 */
using System;
using System.IO;
using System.Xml;

namespace ZenteVex.Tools
{
    /// <summary>
    /// Keeps its only state in two fields: the path Install reads and overwrites, and whether the
    /// run is a dry run. Nothing checks whether earlier entries already exist, so calling Install
    /// twice on the same file appends a second pair of templates and a second FWS module and
    /// configuration.
    /// </summary>
    public class InstallationStepOnetImpl : IInstallationStep
    {
        #region Instance Data

        /// <summary>
        /// Path of the project file; Install both reads it and overwrites it, so it names the input
        /// and the output.
        /// </summary>
        private string filename;
        /// <summary>
        /// When true, Install only logs the file name and never opens the file; it can be set only
        /// through the three-argument constructor.
        /// </summary>
        private bool dryRun;

        #endregion
        #region Construction

        /// <summary>
        /// Leaves the filename null and dry run off, so Filename must be assigned before Install is
        /// called.
        /// </summary>
        public InstallationStepOnetImpl()
        {
        }

        /// <summary>
        /// Delegates with dryRun false, so an instance built this way always modifies the file.
        /// </summary>
        public InstallationStepOnetImpl(string theFilename)
            : this(theFilename, false)
        {
        }

        public InstallationStepOnetImpl(string theFilename, bool isDryRun)
        {
            this.filename = theFilename;
            this.dryRun = isDryRun;
        }

        #endregion
        #region Properties

        /// <summary>
        /// Settable after construction, which lets the parameterless constructor be used; the
        /// dry-run flag has no matching setter.
        /// </summary>
        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        #endregion
        #region IInstallationStep Members

        /// <summary>
        /// Works in memory and writes the file once at the end, so an early return leaves the file
        /// on disk untouched.
        /// </summary>
        public void Install(TextWriter theLog)
        {
            if (!dryRun)
            {
                // Opened read-only and shared for reading; the path must already exist or
                // FileMode.Open throws.
                FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);

                XmlDocument doc = new XmlDocument();

                doc.Load(fileStream);

                // The handle is released right after loading, so the later delete and re-create of
                // the same path do not collide with this open stream.
                fileStream.Close();

                #region Add the Process Controlled Form List...

                // Absolute path: only a ListTemplates element directly under the root Project
                // element matches.
                String listTemplatePath = "/Project/ListTemplates";

                XmlNode listTemplateParentNode = doc.SelectSingleNode(listTemplatePath);

                if (listTemplateParentNode != null)
                {
                    // The empty namespace URI makes the new element unqualified, matching the
                    // plain names used in the XPath queries.
                    XmlNode newChild = doc.CreateNode(XmlNodeType.Element, "ListTemplate", "");
                    XmlAttribute attr = doc.CreateAttribute("Name");
                    attr.Value = "pcformlist";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("DisplayName");
                    attr.Value = "ZenteVex Process Controlled Form List";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Type");
                    // The document-library template added below uses Type 32109, and the DWS list
                    // is later switched to that same Type.
                    attr.Value = "32111";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("BaseType");
                    attr.Value = "0";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("OnQuickLaunch");
                    attr.Value = "FALSE";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("SecurityBits");
                    attr.Value = "22";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Description");
                    attr.Value = "Create a ZenteVex process controlled form list with integrate form and process functionality.";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Image");
                    attr.Value = "/_layouts/images/itgen.gif";
                    newChild.Attributes.Append(attr);

                    // Appended as the last child, after any templates already in the file.
                    listTemplateParentNode.AppendChild(newChild);

                    newChild = doc.CreateNode(XmlNodeType.Element, "ListTemplate", "");
                    attr = doc.CreateAttribute("Name");
                    attr.Value = "pcdoclib";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("DisplayName");
                    attr.Value = "ZenteVex Process Controlled Document Library";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Type");
                    attr.Value = "32109";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("BaseType");
                    attr.Value = "1";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("OnQuickLaunch");
                    attr.Value = "TRUE";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("SecurityBits");
                    attr.Value = "11";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Description");
                    attr.Value = "Create a process controlled document library overlaying your business processes on your documents or other files that you share. Process controlled document libraries support features such as routing and audit trails.";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("Image");
                    attr.Value = "/_layouts/images/itdlpc.gif";
                    newChild.Attributes.Append(attr);
                    attr = doc.CreateAttribute("DocumentTemplate");
                    attr.Value = "101";
                    newChild.Attributes.Append(attr);

                    // Second template: the document library whose Type is reused for the DWS
                    // configuration's list further down.
                    listTemplateParentNode.AppendChild(newChild);
                }
                else
                {
                    // The only lookup failure that returns early; since the file has not been
                    // written yet, it stays exactly as it was.
                    theLog.WriteLine("Error: Could not find '/Project/ListTemplates' in '" + filename + "'.");
                    return;
                }

                #endregion
                #region Replace the Process Controlled Shared Documents at Type 101...

                // Matches only a Configuration whose Name attribute is exactly DWS, under
                // /Project/Configurations.
                String configurationPath = "/Project/Configurations/Configuration[@Name='DWS']";

                XmlNode configurationNode = doc.SelectSingleNode(configurationPath);

                if (configurationNode != null)
                {
                    // Relative path, evaluated from the DWS configuration node, so Type 101 lists
                    // in other configurations are left alone.
                    String listPath = "Lists/List[@Type='101']";

                    XmlNode list = configurationNode.SelectSingleNode(listPath);

                    if (list != null)
                    {
                        // RemoveNamedItem returns null when the attribute is absent, so the
                        // removal is harmless on a list with no Title or Type; the replacements
                        // are then appended at the end of the attribute list.
                        list.Attributes.RemoveNamedItem("Title");
                        list.Attributes.RemoveNamedItem("Type");

                        XmlAttribute attr = doc.CreateAttribute("Title");
                        // The DetailLink in the module XML below,
                        // Process%20Controlled%20Shared%20Documents, is this title in URL-encoded
                        // form, so the two must change together.
                        attr.Value = "Process Controlled Shared Documents";
                        list.Attributes.Append(attr);
                        attr = doc.CreateAttribute("Type");
                        // Same value as the Type of the pcdoclib template appended above.
                        attr.Value = "32109";
                        list.Attributes.Append(attr);

                        #region Append ZenteVex to Task List...

                        // Replacement DWS module. The web-part definitions sit inside CDATA
                        // sections, so they are imported as text content rather than as child
                        // elements.
                        String xml = @"
        <Module Name=""DWS"" Url="""" Path=""dws"">
            <File Url=""default.aspx"">
                <View List=""104"" BaseViewID=""3"" WebPartZoneID=""Top""/>
                <View List=""103"" BaseViewID=""3"" WebPartZoneID=""Right"" WebPartOrder=""2""/>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""3"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.ExplorerWebPart</TypeName>
                      <Title>ZenteVex Explorer</Title>
                      <Description>ZenteVex Explorer.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                      <DetailLink>Process%20Controlled%20Shared%20Documents/Forms/AllItems.aspx</DetailLink>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""4"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.TaskListWebPart</TypeName>
                      <Title>ZenteVex Task List</Title>
                      <Description>ZenteVex Task List.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                      <DetailLink>_layouts/1033/tasks.zentevex.aspx</DetailLink>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""5"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.AdminWebPart</TypeName>
                      <Title>ZenteVex Process List</Title>
                      <Description>ZenteVex Process List.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                      <DetailLink>_layouts/1033/admin.zentevex.aspx</DetailLink>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Right"" WebPartOrder=""1"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>Microsoft.SharePoint, Version=11.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c</Assembly>
                      <TypeName>Microsoft.SharePoint.WebPartPages.MembersWebPart</TypeName>
                      <Title>Members</Title>
                      <Description>Use the Members Web Part to see a list of the site members and their online status.</Description>
                      <FrameType>Standard</FrameType>
                      <IsVisible>true</IsVisible>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <NavBarPage Name=""Home"" ID=""1002"" Position=""Start"">  </NavBarPage>
                <NavBarPage Name=""Home"" ID=""0"" Position=""Start"">  </NavBarPage>
            </File>
        </Module>
";

                        // Parsed in a separate document because LoadXml needs a complete document;
                        // leading whitespace before the root element is accepted.
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.LoadXml(xml);
                        XmlElement newElem = xmlDoc.DocumentElement;

                        configurationPath = "/Project/Modules/Module[@Name='DWS']";
                        XmlNode afterNode = doc.SelectSingleNode(configurationPath);
                        // The old module is removed and the new one is appended to the same
                        // parent, so the replacement ends up last among the modules rather than in
                        // the old position.
                        XmlNode parent = afterNode.ParentNode;
                        parent.RemoveChild(afterNode);
                        // ImportNode with deep set to true copies the element and all its
                        // descendants into doc; a node owned by xmlDoc cannot be appended to doc
                        // directly.
                        XmlNode newNode = doc.ImportNode(newElem, true);
                        parent.AppendChild(newNode);

                        #endregion

                    }
                    else
                    {
                        // Logged as a warning only; the FWS additions below still run and the file
                        // is still written.
                        theLog.WriteLine("Warn: Could not find 'Lists/List[@Type='101']' in '" + filename + "'.");
                    }
                }
                else
                {
                    // Unlike the ListTemplates failure, this does not return, so the FWS module
                    // and configuration are still added.
                    theLog.WriteLine("Error: Could not find '/Project/Configurations/Configuration[@Name='DWS']' in '" + filename + "'.");
                }

                #endregion
                #region Add the Team Site with ZenteVex Tools...

                #region Add ZenteVex to Task List...

                // FWS module, built the same way as the DWS module but with a form-library web
                // part in place of the explorer part.
                String xml2 = @"
        <Module Name=""FWS"" Url="""" Path=""fws"">
            <File Url=""default.aspx"">
                <View List=""104"" BaseViewID=""3"" WebPartZoneID=""Top""/>
                <View List=""103"" BaseViewID=""3"" WebPartZoneID=""Right"" WebPartOrder=""2""/>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""3"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.FormLibraryWebPart</TypeName>
                      <Title>ZenteVex Form Library</Title>
                      <Description>ZenteVex Form Library.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""4"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.TaskListWebPart</TypeName>
                      <Title>ZenteVex Task List</Title>
                      <Description>ZenteVex Task List.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                      <DetailLink>_layouts/1033/tasks.zentevex.aspx</DetailLink>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Left"" WebPartOrder=""5"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>ZenteVex, Version=1.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68</Assembly>
                      <TypeName>ZenteVex.SharePoint.WebPart.AdminWebPart</TypeName>
                      <Title>ZenteVex Process List</Title>
                      <Description>ZenteVex Process List.</Description>
		      <FrameType>Standard</FrameType>
		      <IsVisible>true</IsVisible>
                      <DetailLink>_layouts/1033/admin.zentevex.aspx</DetailLink>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <AllUsersWebPart WebPartZoneID=""Right"" WebPartOrder=""1"">
                   <![CDATA[
                   <WebPart xmlns=""http://schemas.microsoft.com/WebPart/v2"">
                      <Assembly>Microsoft.SharePoint, Version=11.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c</Assembly>
                      <TypeName>Microsoft.SharePoint.WebPartPages.MembersWebPart</TypeName>
                      <Title>Members</Title>
                      <Description>Use the Members Web Part to see a list of the site members and their online status.</Description>
                      <FrameType>Standard</FrameType>
                      <IsVisible>true</IsVisible>
                    </WebPart>
                   ]]>
                </AllUsersWebPart>
                <NavBarPage Name=""Home"" ID=""1002"" Position=""Start"">  </NavBarPage>
                <NavBarPage Name=""Home"" ID=""0"" Position=""Start"">  </NavBarPage>
            </File>
        </Module>

";

                XmlDocument xmlDoc2 = new XmlDocument();
                xmlDoc2.LoadXml(xml2);
                XmlElement newElem2 = xmlDoc2.DocumentElement;

                // Looked up only to find the Modules parent. If the replacement above ran, this
                // matches the newly appended DWS module, and FWS is appended after it as the new
                // last child.
                configurationPath = "/Project/Modules/Module[@Name='DWS']";
                XmlNode afterNode2 = doc.SelectSingleNode(configurationPath);
                XmlNode parent2 = afterNode2.ParentNode;
                // A new import is needed because newElem2 belongs to xmlDoc2, not to doc.
                XmlNode newNode2 = doc.ImportNode(newElem2, true);
                parent2.AppendChild(newNode2);

                #endregion
                #region ...hirer FWS

                // New Configuration named FWS. Its Modules list refers to the FWS module appended
                // just above by name.
                xml2 = @"
        <Configuration ID=""3"" Name=""FWS"">
            <Lists>
                <List Title=""Forms"" Type=""101"" />

                <List Title=""General Discussion""
                    Url=""Lists/General Discussion""
                    QuickLaunchUrl=""Lists/General Discussion/AllItems.aspx""
                    Type=""108"" />

                <List Title=""Announcements"" Type=""104""
                    Url=""Lists/Announcements"" />

                <List Title=""Contacts"" 
                    Url=""Lists/Contacts""                
                    QuickLaunchUrl=""Lists/Contacts/AllItems.aspx""
                    Type=""105"" />

                <List Title=""Links"" Type=""103""
                    Url=""Lists/Links"" />

                <List Title=""Events""
                    Url=""Lists/Events""                
                    QuickLaunchUrl=""Lists/Events/AllItems.aspx""
                    Type=""106"" />

                <List Title=""Tasks"" Type=""107"" />

                <List Title=""Site Template Gallery""
                    Type=""111""
                    Url=""_catalogs/wt""
                    RootWebOnly=""TRUE"" />

                <List Title=""Web Part Gallery""
                    Type=""113""
                    Url=""_catalogs/wp""
                    RootWebOnly=""TRUE"" />

                <List Title=""List Template Gallery""
                    Type=""114""
                    Url=""_catalogs/lt""
                    RootWebOnly=""TRUE"" />
            </Lists>
            <Modules>
                <Module Name=""FWS""/>
                <Module Name=""WebPartPopulation""/>
            </Modules>
        </Configuration>
";
                // A fresh XmlDocument is created because each document holds a single root
                // element.
                xmlDoc2 = new XmlDocument();
                xmlDoc2.LoadXml(xml2);
                newElem2 = xmlDoc2.DocumentElement;

                // The // path matches the first Configurations element at any depth. The new
                // configuration becomes its child directly, with no sibling node needed as an
                // anchor.
                configurationPath = "//Configurations";
                XmlNode afterNode3 = doc.SelectSingleNode(configurationPath);
                parent2 = afterNode3;
                newNode2 = doc.ImportNode(newElem2, true);
                parent2.AppendChild(newNode2);

                #endregion

                #endregion

                // The old file is deleted before the whole document is written back, so the file
                // is replaced rather than patched.
                InstallationUtility.DeleteFileIfExists(filename);

                // CreateText writes UTF-8 text. Whatever InstallationUtility.GetString returns for
                // doc becomes the entire new file content.
                StreamWriter sw = File.CreateText(filename);
                sw.Write(InstallationUtility.GetString(doc));
                sw.Close();
                theLog.WriteLine("Wrote ZenteVex changes to the file '" + filename + "'.");
            }
            else
            {
                // The file is neither read nor checked in dry-run mode, so a wrong path only shows
                // up on a real run.
                theLog.WriteLine("Onet Modification Dry Run: '" + filename + "'");
            }
        }

        public void Uninstall(TextWriter theLog)
        {
        }

        #endregion
    }
}

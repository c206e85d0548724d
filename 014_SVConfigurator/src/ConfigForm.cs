/*
 * Windows Forms editor for configuration key/value settings held either in a global store or per
 * SharePoint site or list. Load resolves the typed URL to a configuration source and builds a tree
 * with one global node, the root web, its visible lists and its subsites. Selecting a node loads
 * the matching XML into _propXml, which LoadConfiguration turns into a CustomProp shown in the
 * PropertyGrid. Grid edits, Add and Remove change that XML in place and set _isDirty. Save, or
 * accepting the warning dialog before switching node or reloading, sends the XML back through
 * updateConfig to the store the current GUID fields point at.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Windows;
using System.IO;
using System.Reflection;
using NLog;
using NLog.Config;
using NLog.Targets;
using ZenteVex.SVCore;
using ZenteVex.SVConfig;

namespace SVConfigurator
{
    public class ConfigForm : System.Windows.Forms.Form
    {
        private StatusBar statusBar1;
        private Panel panel1;
        private Button RetrieveSite;
        private Button Help;
        private Label label1;
        private TextBox siteURL;
        private TreeView siteTree;
        private TreeNode _rootNode;
        /// <summary>
        /// Holds either the web ID of the selected node or the literal "ZenteVex.Config" for the
        /// global node, which is how updateConfig picks the destination.
        /// </summary>
        private String _webGUID;
        private String _siteCollGUID;
        private String _listGUID;

        FormSettings _formSettings;
        private Splitter splitter1;
        private PropertyGrid configProp;
        private XmlDocument _propXml = null;  // ZenteVex.Config settings should go here
        /// <summary>
        /// Set by every edit, add and remove, and cleared by refresh_Properties and after any save
        /// or discard, so it only tracks changes since the last load.
        /// </summary>
        private bool _isDirty;
        private Splitter splitter2;
        private Panel panel2;
        private GroupBox groupBox1;
        private Splitter splitter3;
        private GroupBox groupBox2;
        private Splitter splitter4;
        private GroupBox groupBox3;
        private Button removeKey;
        private Button saveButt;
        private TextBox keyBox;
        private Label label2;
        private Label label3;
        private TextBox valueBox;
        private Button addKey;
        private MainMenu mainMenu1;
        private ImageList imageList1;
        private IContainer components;

        private String _sqlConnection;  // SharePoint SQL connection
        /// <summary>
        /// Key and category of the grid row last selected; removeKey_Click and addKey_Click use
        /// them, and every tree selection or reload resets them to empty.
        /// </summary>
        private String _selectedKey;
        private String _selectedCat;

        private IGlobalConfiguration configuration;

        /// <summary>
        /// Logger names come from the declaring type, with "Trace." and "Timer." prefixes so NLog
        /// rules can route the entry/exit traces separately from ordinary messages.
        /// </summary>
        private static Logger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static Logger trace_logger = LogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static Logger timer_logger = LogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

		/*  Main Method  */
        [STAThread]
		static void Main(string[] theArgs)
		{
            // The form starts on the default global configuration; RetrieveSite_Click later
            // replaces it with one resolved from the entered URL.
            IGlobalConfiguration config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
			Application.Run(new ConfigForm(config));
		}

		/*  Constructor  */
        public ConfigForm(IGlobalConfiguration theConfiguration)
		{
			InitializeComponent();

            /* Register Event Handler(s) */
            siteTree.AfterSelect += new TreeViewEventHandler(this.siteTree_AfterSelect);
            // Value edits feed changes back into _propXml, and selection changes track which key
            // Remove would act on.
            configProp.PropertyValueChanged += new PropertyValueChangedEventHandler(this.configProp_PropertyValueChanged);

            configProp.SelectedGridItemChanged += new SelectedGridItemChangedEventHandler(this.configProp_SelectedGridItemChanged);

            /* Load/Save Settings */
            _formSettings = new FormSettings(this, "ZenteVexConfig\\Settings");

            /*  Set Global Variables for SQL Connection  */
            this.configuration = theConfiguration;
            SVConfiguration configuration = new SVConfiguration(theConfiguration);
            // The SQL connection string is read once from the startup configuration and is not
            // refreshed when Load switches configuration.
            _sqlConnection = configuration.getAttribute("SqlConnection");

            /*  Set Global Variables for Selections  */
            _selectedKey = "";
            _selectedCat = "";
            // Remove stays disabled until the grid reports a selected key row.
            removeKey.Enabled = false;
		}

		/*  Clean up and Resources  */
		protected override void Dispose( bool disposing )
		{
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
		}

        /// <summary>
        /// Controls are added to the form in reverse docking order, so the status bar and URL panel
        /// claim their edges first, the tree docks left, the grid docks top and panel2 fills what
        /// remains.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ConfigForm));
            this.statusBar1 = new StatusBar();
            this.panel1 = new Panel();
            this.RetrieveSite = new Button();
            this.Help = new Button();
            this.label1 = new Label();
            this.siteURL = new TextBox();
            this.siteTree = new TreeView();
            this.imageList1 = new ImageList(this.components);
            this.splitter1 = new Splitter();
            this.configProp = new PropertyGrid();
            this.splitter2 = new Splitter();
            this.panel2 = new Panel();
            this.groupBox3 = new GroupBox();
            this.saveButt = new Button();
            this.splitter4 = new Splitter();
            this.groupBox2 = new GroupBox();
            this.removeKey = new Button();
            this.splitter3 = new Splitter();
            this.groupBox1 = new GroupBox();
            this.addKey = new Button();
            this.label3 = new Label();
            this.valueBox = new TextBox();
            this.label2 = new Label();
            this.keyBox = new TextBox();
            this.mainMenu1 = new MainMenu(this.components);
            this.panel1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusBar1
            // 
            this.statusBar1.Location = new System.Drawing.Point(0, 519);
            this.statusBar1.Name = "statusBar1";
            this.statusBar1.Size = new System.Drawing.Size(736, 22);
            this.statusBar1.TabIndex = 1;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.RetrieveSite);
            this.panel1.Controls.Add(this.Help);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.siteURL);
            this.panel1.Dock = DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(736, 48);
            this.panel1.TabIndex = 2;
            // 
            // RetrieveSite
            // 
            this.RetrieveSite.FlatStyle = FlatStyle.System;
            this.RetrieveSite.Location = new System.Drawing.Point(578, 16);
            this.RetrieveSite.Name = "RetrieveSite";
            this.RetrieveSite.Size = new System.Drawing.Size(75, 23);
            this.RetrieveSite.TabIndex = 2;
            this.RetrieveSite.Text = "Load";
            this.RetrieveSite.Click += new EventHandler(this.RetrieveSite_Click);
            // 
            // Help
            // 
            this.Help.FlatStyle = FlatStyle.System;
            this.Help.Location = new System.Drawing.Point(660, 16);
            this.Help.Name = "Help";
            this.Help.Size = new System.Drawing.Size(75, 23);
            this.Help.TabIndex = 2;
            this.Help.Text = "Help";
            this.Help.Click += new EventHandler(this.Help_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(16, 16);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(80, 16);
            this.label1.TabIndex = 1;
            this.label1.Text = "SP Server/Site";
            // 
            // siteURL
            // 
            this.siteURL.Location = new System.Drawing.Point(104, 16);
            this.siteURL.Name = "siteURL";
            this.siteURL.Size = new System.Drawing.Size(464, 20);
            this.siteURL.TabIndex = 0;
            // 
            // siteTree
            // 
            this.siteTree.Dock = DockStyle.Left;
            this.siteTree.HideSelection = false;
            this.siteTree.ImageIndex = 0;
            this.siteTree.ImageList = this.imageList1;
            this.siteTree.Location = new System.Drawing.Point(0, 48);
            this.siteTree.Name = "siteTree";
            this.siteTree.SelectedImageIndex = 0;
            this.siteTree.Size = new System.Drawing.Size(224, 471);
            this.siteTree.TabIndex = 3;
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = (ImageListStreamer)resources.GetObject("imageList1.ImageStream");
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "");
            this.imageList1.Images.SetKeyName(1, "");
            this.imageList1.Images.SetKeyName(2, "");
            this.imageList1.Images.SetKeyName(3, "");
            this.imageList1.Images.SetKeyName(4, "");
            this.imageList1.Images.SetKeyName(5, "");
            this.imageList1.Images.SetKeyName(6, "");
            this.imageList1.Images.SetKeyName(7, "");
            this.imageList1.Images.SetKeyName(8, "");
            this.imageList1.Images.SetKeyName(9, "");
            this.imageList1.Images.SetKeyName(10, "");
            this.imageList1.Images.SetKeyName(11, "");
            // 
            // splitter1
            // 
            this.splitter1.Location = new System.Drawing.Point(224, 48);
            this.splitter1.Name = "splitter1";
            this.splitter1.Size = new System.Drawing.Size(3, 471);
            this.splitter1.TabIndex = 4;
            this.splitter1.TabStop = false;
            // 
            // configProp
            // 
            this.configProp.Dock = DockStyle.Top;
            this.configProp.LineColor = System.Drawing.SystemColors.ScrollBar;
            this.configProp.Location = new System.Drawing.Point(227, 48);
            this.configProp.Name = "configProp";
            this.configProp.Size = new System.Drawing.Size(509, 344);
            this.configProp.TabIndex = 5;
            // 
            // splitter2
            // 
            this.splitter2.Dock = DockStyle.Top;
            this.splitter2.Location = new System.Drawing.Point(227, 392);
            this.splitter2.Name = "splitter2";
            this.splitter2.Size = new System.Drawing.Size(509, 3);
            this.splitter2.TabIndex = 6;
            this.splitter2.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.groupBox3);
            this.panel2.Controls.Add(this.splitter4);
            this.panel2.Controls.Add(this.groupBox2);
            this.panel2.Controls.Add(this.splitter3);
            this.panel2.Controls.Add(this.groupBox1);
            this.panel2.Dock = DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(227, 395);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(509, 124);
            this.panel2.TabIndex = 7;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.saveButt);
            this.groupBox3.Dock = DockStyle.Fill;
            this.groupBox3.Location = new System.Drawing.Point(358, 0);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(151, 124);
            this.groupBox3.TabIndex = 4;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Save Configuration";
            // 
            // saveButt
            // 
            this.saveButt.Location = new System.Drawing.Point(16, 72);
            this.saveButt.Name = "saveButt";
            this.saveButt.Size = new System.Drawing.Size(75, 23);
            this.saveButt.TabIndex = 0;
            this.saveButt.Text = "Save";
            this.saveButt.Click += new EventHandler(this.saveButt_Click);
            // 
            // splitter4
            // 
            this.splitter4.Location = new System.Drawing.Point(355, 0);
            this.splitter4.Name = "splitter4";
            this.splitter4.Size = new System.Drawing.Size(3, 124);
            this.splitter4.TabIndex = 3;
            this.splitter4.TabStop = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.removeKey);
            this.groupBox2.Dock = DockStyle.Left;
            this.groupBox2.Location = new System.Drawing.Point(267, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(88, 124);
            this.groupBox2.TabIndex = 2;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Remove";
            // 
            // removeKey
            // 
            this.removeKey.Location = new System.Drawing.Point(8, 72);
            this.removeKey.Name = "removeKey";
            this.removeKey.Size = new System.Drawing.Size(75, 23);
            this.removeKey.TabIndex = 0;
            this.removeKey.Text = "Remove";
            this.removeKey.Click += new EventHandler(this.removeKey_Click);
            // 
            // splitter3
            // 
            this.splitter3.Location = new System.Drawing.Point(264, 0);
            this.splitter3.Name = "splitter3";
            this.splitter3.Size = new System.Drawing.Size(3, 124);
            this.splitter3.TabIndex = 1;
            this.splitter3.TabStop = false;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.addKey);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.valueBox);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.keyBox);
            this.groupBox1.Dock = DockStyle.Left;
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(264, 124);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Add";
            // 
            // addKey
            // 
            this.addKey.FlatStyle = FlatStyle.System;
            this.addKey.Location = new System.Drawing.Point(16, 72);
            this.addKey.Name = "addKey";
            this.addKey.Size = new System.Drawing.Size(64, 23);
            this.addKey.TabIndex = 4;
            this.addKey.Text = "Add Key";
            this.addKey.Click += new EventHandler(this.addKey_Click);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(40, 16);
            this.label3.TabIndex = 3;
            this.label3.Text = "Value";
            // 
            // valueBox
            // 
            this.valueBox.Location = new System.Drawing.Point(64, 40);
            this.valueBox.Name = "valueBox";
            this.valueBox.Size = new System.Drawing.Size(184, 20);
            this.valueBox.TabIndex = 2;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(40, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "Key";
            // 
            // keyBox
            // 
            this.keyBox.Location = new System.Drawing.Point(64, 16);
            this.keyBox.Name = "keyBox";
            this.keyBox.Size = new System.Drawing.Size(184, 20);
            this.keyBox.TabIndex = 0;
            // 
            // ConfigForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(736, 541);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.splitter2);
            this.Controls.Add(this.configProp);
            this.Controls.Add(this.splitter1);
            this.Controls.Add(this.siteTree);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusBar1);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Menu = this.mainMenu1;
            this.Name = "ConfigForm";
            this.Text = "Talberen Workflow Configurator";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.groupBox3.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
        }

        /*  Walk SPWeb for Lists and Subsites  */
        private void AddSites(SPWeb site, TreeNode treeNode)
        {
            // Recursively mirrors a web into the tree: each node's Tag keeps the SPWeb or SPList
            // so siteTree_AfterSelect can read its IDs later.
            trace_logger.Info( "Entering" );

            foreach (SPList list in site.Lists)
            {
                // Hidden lists get no node, so their settings cannot be edited here.
                if (!list.Hidden)
                {
                    TreeNode listNode = treeNode.Nodes.Add(list.Title);
                    listNode.Tag = list;
                    listNode.ImageIndex = 1;
                    listNode.SelectedImageIndex = 1;
                }
            }

            // Only subsites the current user can access are listed; each one is walked in turn, so
            // the tree depth matches the site hierarchy.
            SPWebCollection subsites = site.GetSubwebsForCurrentUser();
            foreach (SPWeb subsite in subsites)
            {
                TreeNode siteNode = treeNode.Nodes.Add(subsite.Name);
                siteNode.Tag = subsite;
                siteNode.SelectedImageIndex = 2;
                siteNode.ImageIndex = 2;
                AddSites(subsite, siteNode);
            }
            
            trace_logger.Info( "Exiting" );
        }

        /*  Copy the _propXML array to the PropertyGrid  */
        private void refresh_Properties()
        {
            if (_propXml != null)
            {
                // The grid always gets a freshly built object, so rows added or removed in the XML
                // show up only through this call.
                configProp.SelectedObject = LoadConfiguration(_propXml);
            }
            // Clears the flag even when called from addKey_Click or removeKey_Click, which is why
            // those handlers set _isDirty only after calling this method.
            _isDirty = false;
        }

        /*  Pull the SVConfig from the XML object into a new configuration object  */
        private CustomProp LoadConfiguration(XmlDocument xml)
        {
            // Builds one grid property per add element that has both key and value, using its
            // section name as the category; configProp_PropertyValueChanged and findKeyNode later
            // rely on that category to find the element again.
            CustomProp cp = new CustomProp();
            try
            {
                //loop through the keys in each section in the config file (DDP, SQL, etc and add the all the values)
                XmlNode selectNode = xml.SelectSingleNode("configuration");
                XmlNodeList configNodes = selectNode.ChildNodes;

                for (int counter = 0; counter < configNodes.Count; counter++)
                {
                    // A document without a root configuration element fails at the ChildNodes call
                    // above; here each section is queried for its own add elements.
                    XmlNodeList nodes = xml.SelectNodes("configuration/" + configNodes[counter].Name + "/add");

                    if (nodes.Count == 0)
                        continue;

                    if (nodes != null)
                    {
                        for (int j = 0; j < nodes.Count; j++)
                        {
                            XmlAttribute keyAtt = nodes[j].Attributes["key"];
                            XmlAttribute valueAtt = nodes[j].Attributes["value"];
                            // A missing description falls back to the key attribute, so the grid
                            // shows the key as its description text.
                            XmlAttribute desAtt = nodes[j].Attributes["description"];

                            if (keyAtt != null && valueAtt != null)
                            {
                                if (desAtt == null)
                                   desAtt = keyAtt;

                                Type type = null;

                                // Values matching true or false in any letter case become Boolean
                                // rows, so "True" or "FALSE" get a checkbox-style editor while
                                // "yes" or "1" stay strings.
                                if (valueAtt.Value.ToLower() == "true" || valueAtt.Value.ToLower() == "false")
                                {
                                    type = typeof(Boolean);
                                }
                                else
                                {
                                    type = typeof(String);                                    
                                }
                                
                                cp.AddProperty(
                                    keyAtt.Value.ToString(),
                                    valueAtt.Value.ToString(),
                                    desAtt.Value.ToString(),
                                    configNodes[counter].Name,
                                    type,
                                    false,
                                    false);
                            }
                        }
                    }
                }
                xml = null;
            }
            catch (Exception exc)
            {
                throw exc;
            }

            return cp;
        }
        /*  Commit Changes to the SVConfig _applicable_ SharePoint object  */
        private void siteTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // The dirty check runs before the GUID fields are overwritten, so accepted changes are
            // saved to the node being left, not to the newly selected one.
            SVConfiguration configuration = new SVConfiguration(this.configuration);
            if (_isDirty)
            {
                DirtyWarning warning = new DirtyWarning();
                if (warning.ShowDialog() == DialogResult.OK)
                {
                    updateConfig(configuration);
                }
            }
            _isDirty = false;

            /*  Reset Variables  */
            _selectedKey = "";
            _selectedCat = "";
            removeKey.Enabled = false;

            // Reset setting
            _propXml = null;

            // Tags mark the node kind: the string "ZenteVex.Config" for the global node, SPWeb for
            // a site, SPList for a list. Any other tag leaves _propXml null and the grid keeps its
            // old object.
            if (e.Node.Tag is String)
            {
                _webGUID = (String)e.Node.Tag;
                // The global node takes no site or list IDs; _siteCollGUID and _listGUID keep
                // their previous values, which updateConfig ignores for this case.
                _propXml = configuration.LoadZenteVexConfig();
            }
            else if (e.Node.Tag is SPWeb)
            {
                _webGUID = ((SPWeb) e.Node.Tag).ID.ToString();
                _siteCollGUID = ((SPWeb)e.Node.Tag).Site.ID.ToString();
                // "All" marks site-wide scope, as opposed to a specific list ID.
                _listGUID = "All";
                _propXml = configuration.LoadSharePointConfig(_siteCollGUID, _webGUID, "All");
            }
            else if (e.Node.Tag is SPList)
            {
                _webGUID = ((SPList) e.Node.Tag).ParentWeb.ID.ToString();
                _siteCollGUID = ((SPList)e.Node.Tag).ParentWeb.Site.ID.ToString();
                _listGUID = ((SPList)e.Node.Tag).ID.ToString();
                _propXml = configuration.LoadSharePointConfig(
                                            _siteCollGUID, 
                                            _webGUID,
                                            ((SPList) e.Node.Tag).ID.ToString()
                    );
            }

            refresh_Properties();
        }

        private void updateConfig(SVConfiguration config)
        {
            // "ZenteVex.Config" is the tag of the global tree node, which siteTree_AfterSelect
            // copies into _webGUID. Every other value is a web ID, so those changes go to
            // SharePoint at site or list scope.
            if (_webGUID != "ZenteVex.Config")
            {
                config.UpdateSharePointConfig(_propXml, _siteCollGUID, _webGUID, _listGUID);
            }
            else
            {
                config.UpdateZenteVexConfig(_propXml);
            }
        }

        /*  Find the add node with the given key in the given section  */
        private XmlNode findKeyNode(String category, String key)
        {
            // Returns the first add element in the section whose key matches exactly
            // (case-sensitive), or null when none does; _propXml must already be loaded.
            XmlNodeList nodes = _propXml.SelectNodes("/configuration/" + category + "/add");
            foreach (XmlNode candidate in nodes)
            {
                XmlAttribute keyAtt = candidate.Attributes["key"];
                if (keyAtt != null && keyAtt.Value == key)
                {
                    return candidate;
                }
            }
            return null;
        }

        private void configProp_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
        {
            // Capture the current Category/label/value for additional processing
            string itemCat = e.ChangedItem.PropertyDescriptor.Category;
            // A Boolean row yields "True" or "False" here; LoadConfiguration reads either back as
            // Boolean because its comparison ignores case.
            string value = e.ChangedItem.Value.ToString();
            string key = e.ChangedItem.Label;

            // Look through the current section for the appropriate node and set its value.
            XmlNode node = findKeyNode(itemCat, key);
            // The change is written only when the element and its value attribute exist, so edits
            // that match no element leave the dirty flag unchanged.
            if (node != null && node.Attributes["value"] != null)
            {
                node.Attributes["value"].Value = value;
                _isDirty = true;
            }
        }

        private void addKey_Click(object sender, EventArgs e)
        {
            statusBar1.Text = String.Empty;

            // With no grid row selected, new keys go to the appSettings section.
            if (_selectedCat.Length <= 0)
            {
                _selectedCat = "appSettings";
            }

            if (keyBox.Text == null || keyBox.Text.Length == 0 || valueBox.Text == null || valueBox.Text.Length == 0)
            {
                statusBar1.Text = "Key/Value can't be blank";
                return;
            }

            // The section must already exist in the loaded XML; this handler never creates a
            // section.
            XmlNode node = _propXml == null ? null : _propXml.SelectSingleNode("configuration/" + _selectedCat);
            if (node == null)
            {
                statusBar1.Text = "No configuration section to add the key to";
                return;
            }
            // The new element has no description attribute, so the grid shows its key as the
            // description after the refresh.
            XmlElement configNode = _propXml.CreateElement("add");
            configNode.SetAttribute("key", keyBox.Text);
            configNode.SetAttribute("value", valueBox.Text);
            node.AppendChild(configNode);

            refresh_Properties();

            _isDirty = true;
        }

        private void Help_Click(object sender, EventArgs e)
        {
            // The navigation and error logging both depend on debug being enabled, so a failed
            // launch is silent otherwise.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Entering");
            }

            try
            {
                String url = "http://help.workflow-configurator.example/configurator-options";
                // Process.Start with a URL hands it to the system's default handler.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception exc)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Error(exc.Message, exc);
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Exiting");
            }
        }

        private void RetrieveSite_Click(object sender, EventArgs e)
        {
            trace_logger.Info( "Entering" );

            try
            {
                String file = ""; 
                statusBar1.Text = String.Empty;
                String webAppId = String.Empty; 
                using (SPGlobalAdmin admin = new SPGlobalAdmin())
                {
                    // The URL must be absolute; Uri throws on anything else and the catch below
                    // shows the message in the status bar.
                    SPVirtualServer selectServer = admin.OpenVirtualServer(new Uri(siteURL.Text));
                    webAppId = selectServer.WebApplication.Id.ToString(); 
                    String iisInstanceId = selectServer.IISInstanceId.ToString();
                    // A zentevex.config file in the IIS site folder takes precedence. Without one,
                    // the configuration is loaded from SharePoint by web application ID.
                    file = selectServer.IisWebSiteSettings.Path + @"\zentevex.config";
                }

                IGlobalConfiguration config = null;
                if (File.Exists(file))
                {
                    config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(file);                    
                }
                else   // Load from SharePoint
                {
                    config = GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(webAppId);    
                }

				// Built from the configuration still in use, so any accepted unsaved edits are
				// written to the old source before this.configuration is replaced with the new
				// one.
				SVConfiguration configuration = new SVConfiguration(this.configuration);

				if (_isDirty)
				{
					DirtyWarning warning = new DirtyWarning();
					if (warning.ShowDialog() == DialogResult.OK)
					{
						updateConfig(configuration);
					}
				}
				_isDirty = false;

                this.configuration = config;
            
				/*  Reset Variables  */
				_selectedKey = "";
				_selectedCat = "";
				removeKey.Enabled = false;

				siteTree.Nodes.Clear();

				if (logger.IsDebugEnabled)
				{
					logger.Debug("About to open SPSite '{0}'.", siteURL.Text);
				}

				logger.Info("About to open the SPWeb.");
				using (
				    SiteWebPair curSiteWebPair = SVCoreUtility.GetSiteWebPair(siteURL.Text))
				{
				    SPWeb curWeb = curSiteWebPair.Web;
				    logger.Info("Opened the SPWeb.");
				    String curSiteUrl = curWeb.Url;
				    if (logger.IsDebugEnabled)
				    {
					    logger.Debug("Site URL: {0}", curSiteUrl);
				    }
				
				    TreeNode scVis = new TreeNode("ZenteVex.Config");
				    scVis.ImageIndex = 0;
				    // Image indexes refer to imageList1; the selected image differs from the
				    // normal one so the global and root nodes change look when chosen.
				    scVis.SelectedImageIndex = 6;
				    scVis.Tag = "ZenteVex.Config";
				    siteTree.Nodes.Add(scVis);

				    _rootNode = new TreeNode(siteURL.Text);
				    _rootNode.Tag = curWeb;
				    _rootNode.ImageIndex = 2;
				    _rootNode.SelectedImageIndex = 8;

				    AddSites(curWeb, _rootNode);
				    siteTree.Nodes.Add(_rootNode);
				    // Selecting the global node raises AfterSelect, which loads the global
				    // settings into the grid straight after a load.
				    siteTree.SelectedNode = scVis;
				}
            }
            catch (Exception ex)
            {
                // Any failure during load, including an unreachable site or a bad URL, is logged
                // and shown in the status bar; the tree may then be left cleared.
                logger.Error("Exception thrown: {0}", ex.ToString());
                statusBar1.Text = ex.Message;
            }
            trace_logger.Info( "Exiting" );
        }

        private void saveButt_Click(object sender, EventArgs e)
        {
            statusBar1.Text = String.Empty;
            // Save writes only when something changed since the last load, add, remove or save.
            SVConfiguration configuration = new SVConfiguration(this.configuration);
            if (_isDirty)
            {
                updateConfig(configuration);
            }
            _isDirty = false;
 
        }

        private void removeKey_Click(object sender, EventArgs e)
        {
            statusBar1.Text = String.Empty;
            // A grid row must have been selected since the last tree selection or reload.
            if (_selectedKey == null || _selectedKey.Length == 0)
            {
                statusBar1.Text = "Nothing to remove";
                return;
            }

            // Look through the current section for the appropriate node and remove it.
            XmlNode node = findKeyNode(_selectedCat, _selectedKey);
            // After a removal _selectedKey still names the deleted key, so a second click finds no
            // element and changes nothing.
            if (node != null)
            {
                XmlNode xnod = node.ParentNode;
                xnod.RemoveChild(node);
            
                refresh_Properties();

                // Set after the refresh because refresh_Properties clears the flag.
                _isDirty = true;
            }
        }

        private void configProp_SelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
        {
            // Category header rows have no property descriptor, so selecting one clears the key
            // and category.
            if (e.NewSelection.PropertyDescriptor == null)
            {
                _selectedKey = "";
                _selectedCat = "";
                return;
            }
            _selectedKey = e.NewSelection.Label;
            _selectedCat = e.NewSelection.PropertyDescriptor.Category;

            if(_selectedKey != null && _selectedKey.Length > 0)
            {
                // Remove is enabled here but not disabled again when a category header is
                // selected; the empty-key check in removeKey_Click covers that case.
                removeKey.Enabled = true;
            }
        }

    }
}

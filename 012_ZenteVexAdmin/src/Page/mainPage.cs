using System;
using System.Data;
using System.Xml;
using System.Reflection;
using System.IO;
using System.Collections;
using System.Security.Principal;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SVCore;

namespace ZenteVex.Admin.Page
{
    internal class Section
    {
        string name;
        string guid;
        string area;

        internal Section(string theName, string theGuid, string theArea)
        {
            name = theName;
            guid = theGuid;
            area = theArea;
        }
        internal string Name { get { return name; } }
        internal string Guid { get { return guid; } }
        internal string Area { get { return area; } }
    }//Section class

    internal class Module
    {
        string name;
        string guid;
        string section;
        string directory;
        string index;


        internal Module(string theName, string theGuid, string theSection, string theDirectory, string theIndex)
        {
            name = theName;
            guid = theGuid;
            section = theSection;
            directory = theDirectory;
            index = theIndex;
        }
        internal string Name { get { return name; } }
        internal string Guid { get { return guid; } }
        internal string Section { get { return section; } }
        internal string Directory { get { return directory; } }
        internal string Index { get { return index; } }
    }//Module class

    /// <summary>
    /// The administration page.
    /// </summary>
    public class MainPage : System.Web.UI.Page
    {
        //Static Fields
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        //Private Fields
        private ArrayList sections = new ArrayList();
        private Hashtable moduleHashtable = new Hashtable();
        private SVWebApplication[] webApplications = new SVWebApplication[0];

        /// <summary>
        /// Insert code to create a specific HTML table column in a
        /// given cell.
        /// </summary>
        /// <param name="htw">HTML text writer object.</param>
        /// <param name="theArea">String determined whether to write in left or right column table.</param>
        void CreateArea(HtmlTextWriter htw, string theArea)
        {
            //Create table
            htw.AddAttribute("border", "0");
            htw.AddAttribute("width", "100%");
            htw.AddAttribute("cellspacing", "5");
            htw.AddAttribute("cellpadding", "5");
            htw.RenderBeginTag("table");

            //For every section
            foreach (Section theSection in sections)
            {
                //If section area matches area of column
                if (theSection.Area.ToLower() == theArea.ToLower())
                {
                    //Make a table row
                    htw.RenderBeginTag("tr");

                    //Make cell for the section name
                    htw.AddAttribute("class", "sv-sectionheader");
                    htw.RenderBeginTag("td");

                    //Write the section name within h3 tags
                    htw.AddAttribute("class", "sv-sectionheader");
                    htw.RenderBeginTag("h3");
                    htw.Write(theSection.Name);
                    htw.RenderEndTag();

                    //Close Cell and row
                    htw.RenderEndTag();
                    htw.RenderEndTag();

                    //Create links
                    ArrayList theModules = (ArrayList)moduleHashtable[theSection.Guid];
                    if (theModules != null)
                    {
                        //For every module that belongs to this section:
                        foreach (Module theModule in theModules)
                        {
                            //Add a row tag.
                            htw.RenderBeginTag("tr");

                            //Add a cell tag.
                            htw.AddAttribute("class", "sv-linktext");
                            htw.RenderBeginTag("td");

                            //Add image of small graphic within an img tag.
                            htw.AddAttribute("src", "images/setrect.gif");
                            htw.RenderBeginTag("img");
                            htw.RenderEndTag();
                            htw.Write("&nbsp;&nbsp;");

                            //Add a URL link with module directory and index.
                            htw.AddAttribute("class", "sv-linktext");
                            // The link is relative to this page, made up of the module's directory
                            // and index page, e.g. "tasks/viewtask.aspx".
                            htw.AddAttribute("href",  theModule.Directory + "/" + theModule.Index);
                            htw.RenderBeginTag("a");
                            htw.Write(theModule.Name);
                            htw.RenderEndTag();

                            //End the cell and the row
                            htw.RenderEndTag();
                            htw.RenderEndTag();

                            /* e.g.
							<tr>
								<td><img src="images/setrect.gif"/>&nbsp;&nbsp;
									<a class="sv-linktext" href="tasks/viewtask.aspx">View Task</a>
								</td>
							</tr>
                            */
                        }//foreach for modules
                    }//if modules exist
                }
            }//foreach for sections

            //Close table
            htw.RenderEndTag();
        }//CreateArea

        /// <summary>
        /// Generate markup by:
        ///
        /// creating a string writer and string builder
        /// creating a table within a table.
        /// </summary>
        /// <returns></returns>
        protected string GetMarkup()
        {
            //Create string writer and string builder.
            StringWriter writer = new StringWriter();
            HtmlTextWriter writ2 = new HtmlTextWriter(writer, "    ");

            //Create main content table.
            writ2.AddAttribute("border", "0");
            writ2.AddAttribute("width", "100%");
            writ2.AddAttribute("height", "100%");
            writ2.AddAttribute("cellspacing", "10");
            writ2.AddAttribute("cellpadding", "0");
            writ2.RenderBeginTag("table");

            //Add new table row containing a cell which takes up the width of two columns.
            writ2.RenderBeginTag("tr");
            // These attributes go to the td opened below, so that cell spans both columns and
            // aligns the application selector to the right.
            writ2.AddAttribute("valign", "top");
            writ2.AddAttribute("align", "right");
            writ2.AddAttribute("width", "100%");
            writ2.AddAttribute("colspan", "2");

            //Open the cell tag.
            writ2.RenderBeginTag("td");

            //Add new the "Web Application" text within a span tag.
            writ2.AddAttribute("class", "sv-web-application-title");
            writ2.RenderBeginTag("span");
            writ2.Write("Web Application:&nbsp;&nbsp;");
            writ2.RenderEndTag();

            //Create a drop down box to allow choosing a web application.
            writ2.RenderBeginTag(HtmlTextWriterTag.Select);

            //Add options to be displayed from the web applications list in the drop down box.
            for(int i = 0; i < this.webApplications.Length; i++){
                writ2.RenderBeginTag(HtmlTextWriterTag.Option);
                writ2.Write(this.webApplications[i].Name);
                writ2.RenderEndTag();
            }

            //End the drop down and cell tags.
            writ2.RenderEndTag();
            writ2.RenderEndTag();
            
            //End the row tag
            writ2.RenderEndTag();
            //(refers to sections displayed under the drop down box).
            //Add new row.
            writ2.RenderBeginTag("tr");

            //Add a new cell that takes up the left column.
            writ2.AddAttribute("valign", "top");
            writ2.AddAttribute("width", "50%");
            writ2.RenderBeginTag("td");

            //Generate the header row for that cell consisting of a table with
            //a column tag within the row tag.
            CreateArea(writ2, "Left");
            //End left cell tag.
            writ2.RenderEndTag();

            //Create the right column cell in the same way.
            writ2.AddAttribute("valign", "top");
            writ2.AddAttribute("width", "50%");
            writ2.RenderBeginTag("td");
            CreateArea(writ2, "Right");
            writ2.RenderEndTag();

            //End main content row and table tags.
            writ2.RenderEndTag();
            writ2.RenderEndTag();

            writ2.Close();

            return writer.ToString();
        }//GetMarkup


        /// <summary>
        /// The main initialisation routine. First it reads in the admin.xml
        /// file. Second, it collects every web application available to it.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ev"></param>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();

            //Get current identity
            WindowsIdentity user = WindowsIdentity.GetCurrent();

            //Log identity
            if (user != null && logger.IsDebugEnabled)
            {
                logger.Debug("Current User: {0}", user.Name);
            }

            //Extract XML file path from request object.
            string thePath = Request.MapPath("admin.xml");
            if (logger.IsDebugEnabled)
            {
                logger.Debug("admin.xml path: {0}", thePath);
            }

            //Load the file into an XML object.
            XmlDocument theDocument = new XmlDocument();
            theDocument.Load(thePath);

            //Collect sections from the XML file (under /Admin/Sections/Section)
            XmlNodeList theSections = theDocument.SelectNodes("/Admin/Sections/Section");
            foreach (XmlNode theNode in theSections)
            {
                // A Section or Module node missing any of the expected attributes throws a
                // NullReferenceException, which stops the page load.
                string theName = theNode.Attributes["Name"].Value;
                string theGuid = theNode.Attributes["Guid"].Value;
                string theArea = theNode.Attributes["Area"].Value;
                sections.Add(new Section(theName, theGuid, theArea));
            }

            //Collect modules from the XML file (under /Admin/Modules/Module)
            XmlNodeList theModules = theDocument.SelectNodes("/Admin/Modules/Module");
            foreach (XmlNode theNode in theModules)
            {
                string theName = theNode.Attributes["Name"].Value;
                string theGuid = theNode.Attributes["Guid"].Value;
                string theSection = theNode.Attributes["Section"].Value;
                string theDirectory = theNode.Attributes["Directory"].Value;
                string theIndex = theNode.Attributes["Index"].Value;

                // Modules are grouped under their section id in file order. A module whose section
                // has no matching Section entry is stored but never rendered.
                ArrayList theList = (ArrayList)moduleHashtable[theSection];
                if (theList == null)
                {
                    theList = new ArrayList();
                    moduleHashtable[theSection] = theList;
                }
                theList.Add(new Module(theName, theGuid, theSection, theDirectory, theIndex));

            }//foreach

            /* e.g.
            <Modules>
                <Module Name="Task Operations" Guid="CE2E61F8-2783-473b-865F-F7E4A936B7C0" Section="A79B59F5-D25D-43cf-93A9-DAD3B4214D7A" Directory="tasks" Index="viewtask.aspx"/>
                <Module Name="Process Admin" Guid="3D8C169F-A53F-4ff1-8C5F-4BA4E475998A" Section="654AF4A5-D358-4146-9A06-85F45A8A7BBA" Directory="process" Index="main.aspx"/>
            </Modules>
            */

            //Collect Web Applications from the server object.
            webApplications = SVWebApplication.GetWebApplications();

            trace_logger.Exiting();
        }//Page_Load

        /// <summary>
        /// Overrides OnInit from System.Web.UI.Page
        /// </summary>
        /// <param name="e"></param>
        override protected void OnInit(EventArgs e)
        {
            InitializeComponent();
            base.OnInit(e);

        }//OnInit

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {    
            this.Load += new System.EventHandler(this.Page_Load);

        }//InitializeComponent

    }//MainPage class
}//Admin Page namespace

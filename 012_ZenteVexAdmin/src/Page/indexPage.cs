using System;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Security.Principal;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using ZenteVex.Core;
using ZenteVex.SharePoint;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;
using ZenteVex.Admin.Model;

namespace ZenteVex.Admin.Page
{
    /// <summary>
    /// The index page.
    /// </summary>
    public class IndexPage : System.Web.UI.Page
    {
        //Static Fields
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        //Private Fields
        private string[] configFiles = new string[0];
        private string[] urls = new string[0];

        /// <summary>
        /// Generate markup by creating a string writer and string builder.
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
            writ2.RenderBeginTag("tr");
            writ2.RenderBeginTag("td");
            writ2.RenderEndTag();
            writ2.RenderEndTag();

            writ2.RenderEndTag();
            writ2.Close();

            return writer.ToString();
        }//GetMarkup



        /// <summary>
        /// The main initialisation handling routine.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="ev"></param>
        private void Page_Load(object sender, System.EventArgs ev)
        {
            trace_logger.Entering();

            //Get current user identity
            WindowsIdentity user = WindowsIdentity.GetCurrent();

            if (user != null)
            {
                //Log identity
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Current User: {0}", user.Name);
                }

                //Get current user name.
                string theUser = user.Name;

                //Get configuration paths.
                string[] thePaths = SVServerConfig.GetConfigurationPaths();

                //If at least one configuration file is found.
                if (thePaths.Length > 0)
                {
                    ArrayList theConfigFiles = new ArrayList(); //Create array of config files
                    ArrayList theUrls = new ArrayList();        //Create array of URLs
                    //For each configuration file
                    for (int i = 0; i < thePaths.Length; i++)
                    {
                        //Create an XML document/
                        XmlDocument theDocument = new XmlDocument();
    
                        //Load configuration file into this.
                        theDocument.Load(thePaths[i]);

                        //Find the <add> tag with key attribute LocalUrl and extract the value attribute
                        //which is the URL string.
                        XmlNode theLocalUrlNode = theDocument.SelectSingleNode("/configuration/appSettings/add[@key='LocalUrl']");
                        // A config file without a LocalUrl appSettings entry is skipped without
                        // being listed.
                        if (theLocalUrlNode != null)
                        {
                            //Extract URL.
                            string theUrl = theLocalUrlNode.Attributes["value"].Value;
                            
                            //Use URL to create a context wrapper.
                            using (ContextWrapper wrapper = SVUtility.GetContextWrapper(theUrl))
                            {
                                //Use context to check that the current user is an administrator.
                                if(AdminUser.Find(wrapper.GetContext(), theUser) != null){
                                    //Add config file path and url to array lists.
                                    theConfigFiles.Add(thePaths[i]);
                                    theUrls.Add(theUrl);
                                }
                            }//using
                            
                        }//if
                    }//for

                    //Convert array list into arrays (of configuration file paths and applicable URL's)
                    configFiles = (string[])theConfigFiles.ToArray(typeof(string));
                    urls = (string[])theUrls.ToArray(typeof(string));
                }
                else
                {
                    //Add Redirect to error page
                    this.Response.Redirect("authentication_error.html");
                }
            }
            else
            {
                //Add Redirect to error page    
                this.Response.Redirect("authentication_error.html");
            }
            trace_logger.Exiting();
        }//Page_Load

        /// <summary>
        /// Override to define code to be executed when the page
        /// is initialized.
        /// </summary>
        /// <param name="e"></param>
        override protected void OnInit(EventArgs e)
        {

            //
            // NOTE: The Visual Designer requires this call.
            //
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

    }//IndexPage class
}//Admin Page namespace

/*
 * Runs a workflow plug-in action named in the request and then sends the browser back to the
 * Source URL. GetPlugInDesc looks the name up in plugindesc.xml in the configured plug-in
 * directory, or in the server database when that file is absent, and stores the assembly, class
 * and directory in fields. GetPlugin then loads the assembly, creates the class and fills it with
 * web, list, item, assignment and process identifiers, the form XML and the other posted fields.
 * Page_Load runs the action and, if the action changed the form XML, checks the user's rights and
 * writes the XML back to the list item with elevated privileges. OnInit builds the configuration
 * context before Load fires, because the database lookup and the permission check both read it.
 */
using System;
using System.Collections;
using System.Data;
using System.Resources;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using System.Reflection;
using System.Xml;
using ZenteVex.SVCore;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ZenteVex.Core;
using ZenteVex.PluginHelper;
using ZenteVex.Form;

using ZenteVex.SharePoint.Impl;

namespace ZenteVex.SharePoint.Page
{
    public class RunEmbeddedPluginPage : ZenteVex.SharePoint.Page.WorkflowPageBase
    {
        /// <summary>
        /// Loggers are named after the declaring type; the trace and timer loggers add "Trace." and
        /// "Timer." prefixes so their levels can be set apart from the main logger.
        /// </summary>
        private static SVLogger logger       = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Supplies the localized "plug-in not found" message used by GetPlugInDesc.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", System.Reflection.Assembly.GetExecutingAssembly());

        /// <summary>
        /// Set by GetPlugInDesc from the registry entry's Assembly attribute, usually a file name;
        /// the third load attempt drops everything from the last dot on.
        /// </summary>
        private string _assemblyName;
        /// <summary>
        /// Full type name from the entry's Class attribute, resolved inside whichever assembly is
        /// loaded.
        /// </summary>
        private string _className;
        /// <summary>
        /// PluginDirectory setting, used both for plugindesc.xml and for the LoadFrom path.
        /// </summary>
        private string _pluginDir;

        /// <summary>
        /// Created in OnInit from the current web URL; gives the web application GUID for the
        /// database lookup and the context for the last-process lookup in Page_Load.
        /// </summary>
        private ZenteVex.SVCore.SVConfigurationContext m_oConfigurationContext;

        /// <summary>
        /// Returns a configured plug-in instance; any failure in the lookup, type creation or GUID
        /// and number parsing propagates to Page_Load.
        /// </summary>
        private IWFPluginAction GetPlugin(string pluginName, string theReferenceId, string theAssignmentIdString, string theFormXml)
        {
            trace_logger.Entering();

            if ( logger.IsDebugEnabled )
            {
                logger.Debug(@"Plug-in name: {0}",         pluginName);
                logger.Debug(@"Reference Id: {0}",         theReferenceId);
                logger.Debug(@"Assignment Id: {0}",        theAssignmentIdString);
                logger.Debug(@"Form XML: {0}",             theFormXml);
            }

            IWFPluginAction result = null;

            logger.Info("About to get the plug-in description.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Plugin Name: {0}", pluginName);
            }
            // Must run before the assembly is loaded, since it sets _assemblyName, _className and
            // _pluginDir; it throws when the name is not registered.
            GetPlugInDesc(pluginName);

            logger.Info("Got the plugin description.");

            logger.Info("About to load Assembly.");

            System.Reflection.Assembly assembly = null;

            
            // Four sources are tried in order, each failure being logged as a warning and falling
            // through: Assembly.Load by the registered name, LoadFrom in the plug-in directory,
            // Load by a strong name built from this assembly's version and key token, and finally
            // this assembly itself.
            try
            {
                logger.Info("Attempting to use Assembly.Load().");
                assembly = System.Reflection.Assembly.Load(_assemblyName);
            }
            catch (Exception e)
            {
                logger.Warn(@"Exception thrown (continuing): {0}", e.ToString());
                assembly = null;
            }

            if (assembly == null)
            {
                try
                {
                    logger.Info("Attempting to use Assembly.LoadFrom() with a full path.");
                    // For a directory "C:\Plugins" and an assembly "MyPlugin.dll" this loads
                    // "C:\Plugins\MyPlugin.dll".
                    assembly = System.Reflection.Assembly.LoadFrom(_pluginDir + @"\" + _assemblyName);
                }
                catch (Exception e)
                {
                    logger.Warn(@"Exception thrown (continuing): {0}", e.ToString());
                    assembly = null;
                }   
            }

            if (assembly == null)
            {
                logger.Debug("About to load assembly for Embedded plugin using current assembly's public key token.");

                try
                {
                    // This assembly's public key token is rendered as lowercase two-digit hex per
                    // byte; for example, bytes 0x0a and 0xff become "0aff".
                    byte[] keyToken = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

                    StringBuilder s = new StringBuilder();
                    for (int i = 0; i < keyToken.GetLength(0); i++)
                    {
                        s.Append(String.Format("{0:x2}", keyToken[i]));
                    }

                    string assemblyName = _assemblyName.Substring(0, _assemblyName.LastIndexOf(".")) + ", Version=" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() + ", Culture=neutral, PublicKeyToken=" + s.ToString();


                    assembly = System.Reflection.Assembly.Load(assemblyName);
                    
                    logger.Info("Loaded Assembly for Embedded plugin using current assembly's public key token.");
                }
                catch (Exception e)
                {
                    logger.Warn(@"Exception thrown (continuing): {0}", e.ToString());
                    assembly = null;
                }
            }

            if (assembly == null)
            {
                logger.Info("Getting the executing assembly.");

                // Final fallback, for plug-in classes compiled into this same assembly.
                assembly = System.Reflection.Assembly.GetExecutingAssembly();
            }

            logger.Info("Loaded Assembly.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Assembly Name: " + _assemblyName);
                logger.Debug("Assembly: " + assembly);
            }
            if ( assembly == null ) 
            {
                logger.Error(@"Returned Assembly was null.");
            }
            
            logger.Info("About to get type.");

            // GetType(string) returns null rather than throwing when the class is absent.
            Type type = assembly.GetType(_className);

            logger.Info("Got type.");

            if (logger.IsDebugEnabled)
            {
                logger.Debug(@"Classname: " + _className);
                logger.Debug(@"Type: " + type);
            }
            if ( type == null ) 
            {
                logger.Error(@"Returned Type was null.");
            }

            logger.Info("About to create instance.");

            // The false argument allows only a public parameterless constructor. The cast throws
            // if the type does not implement IWFPluginAction.
            IWFPluginAction plugin = (IWFPluginAction)System.Activator.CreateInstance(type, false);
            result = plugin;

            logger.Info("Created instance.");

            if ( logger.IsDebugEnabled )
            {
                logger.Debug(@"IWFPluginAction instantiated: " + plugin);
            }
            if ( plugin == null ) 
            {
                logger.Error(@"Created IWFPluginAction was null.");
            }

            logger.Info("About to configure the plugin.");

            // Configure
            SPWeb webContext = SPControl.GetContextWeb(Context);
            plugin.relativeURL = webContext.ServerRelativeUrl;
            Uri url = new Uri(webContext.Url);
            plugin.hostName = url.GetLeftPart(UriPartial.Authority);
            plugin.webId    = webContext.ID.ToString();

            // The reference id carries the list GUID and item id. The list is looked up in the
            // current web only to get its title.
            if ( theReferenceId != null && theReferenceId.Length > 0 ) 
            {
                Impl.ReferenceId r = new ZenteVex.SharePoint.Impl.ReferenceId(theReferenceId);

                SPList list = webContext.Lists[new Guid(r.GetListGuid())];
                plugin.listName = list.Title;

                plugin.listId = r.GetListGuid();
                plugin.itemId = r.GetItemId();
            }

            // The assignment id must be numeric, or Convert.ToInt64 throws. The process id comes
            // from fetching the assignment and then its process, and the context wrapper is
            // disposed even if a fetch fails.
            if ( theAssignmentIdString != null && theAssignmentIdString.Length > 0 ) 
            {
                plugin.assignmentId = Convert.ToInt64(theAssignmentIdString);

                ZenteVex.SVCore.SVConfigurationContext context = new ZenteVex.SVCore.SVConfigurationContext(webContext.Url);
                ZenteVex.SharePoint.Impl.ContextWrapper cw = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(context);
                try
                {
                    ZenteVex.WorkFlow.WFContext ctx = cw.GetContext();

                    ZenteVex.WorkFlow.WFAssignment a = ZenteVex.WorkFlow.WFAssignment.fetch(ctx, Convert.ToInt64(theAssignmentIdString), context.svDT);
                    ZenteVex.WorkFlow.WFProcess p = ZenteVex.WorkFlow.WFProcess.fetch(ctx, a.getProcessId(), context.svDT);
                    plugin.processId = p.getId();
                }
                finally
                {
                    if ( cw != null ) cw.Dispose();
                }
            }

            plugin.FormXml = theFormXml;

            // Every posted field except the five reserved names is written as a double-quoted
            // "key=value", comma-separated; for example, A=1 and B=2 give "A=1","B=2". Values are
            // written as posted.
            StringWriter arguments = new StringWriter();
            // Despite its name, this turns true once an entry is written, so that every later
            // entry is preceded by a comma.
            bool firstArg = false;
            foreach ( String key in Request.Form.AllKeys ) 
            {
                if ( key != "PluginName" && 
                     key != "ReferenceId" && 
                     key != "AssignmentId" && 
                     key != "FormXml" && 
                     key != "Source"
                   ) 
                {
                    if ( firstArg ) arguments.Write(",");
                    arguments.Write("\"");
                    arguments.Write(key);
                    arguments.Write("=");
                    arguments.Write(Request.Form[key]);
                    arguments.Write("\"");
                    firstArg = true;
                }
            }
            arguments.Close();
            plugin.arguments = arguments.ToString();

            trace_logger.Exiting();
            return result;
        }

        /// <summary>
        /// Reads the plug-in registry and sets _pluginDir, _assemblyName and _className; when no
        /// entry matches, it throws an Exception with a localized message.
        /// </summary>
        private void GetPlugInDesc(string name)
        {
            trace_logger.Entering();

            if ( logger.IsDebugEnabled )
            {
                logger.Debug("Name: {0}", name);
            }

            IConfigurationFactory config_factory = (IConfigurationFactory)InstanceFactory.GetInstance().GetClassInstance(typeof(IConfigurationFactory));
			
            // The configuration is requested with a null context, so the plug-in directory comes
            // from the factory's default configuration rather than the current web's.
            IConfiguration config = config_factory.GetConfiguration(null);
            string         pluginDir = config.GetValue("PluginDirectory", "");
            _pluginDir = pluginDir;
            string         path      = pluginDir + @"/plugindesc.xml";

            if ( logger.IsDebugEnabled )
            {
                logger.Debug(@"Plug-in description path: {0}", path);
            }

            bool found = false;

            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while the registry is
            // parsed.
            doc.XmlResolver = null;
            XmlNode node    = null;
            if ( File.Exists(path) ) 
            {
                FileStream stream = new FileStream( path, 
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                doc.Load(stream);
                if ( logger.IsDebugEnabled )
                {
                    logger.Debug(@"Plug-in description: {0}", 
                        SVUtility.GetString(doc));
                }
                // Names are compared in code instead of inside the XPath, so quotes in the name
                // cannot alter the query. The first matching Plugin element wins, entries without
                // a Name attribute are skipped, and a null name matches an empty Name.
                string wantedName = name ?? "";
                foreach ( XmlNode candidate in doc.SelectNodes("/PluginRegistry/Plugin") )
                {
                    XmlAttribute nameAttribute = candidate.Attributes["Name"];
                    if ( nameAttribute != null && nameAttribute.Value == wantedName )
                    {
                        node = candidate;
                        break;
                    }
                }
                stream.Close();
            }
            // Check database
            else 
            {
                // Database path: the plug-in XML is fetched by name for this web application, and
                // its root element is expected to be Plugin.
                string webAppGuid = m_oConfigurationContext.WebAppGuid.ToString();
                RaltaFen.DataAccessLayer.WFServerConfiguration server = new RaltaFen.DataAccessLayer.WFServerConfiguration(webAppGuid);
                string xml = server.GetPluginXML(name);
                doc.LoadXml(xml);
                if ( logger.IsDebugEnabled )
                {
                    logger.Debug(@"Plug-in description: {0}", 
                        SVUtility.GetString(doc));
                }
                node   = doc.SelectSingleNode("Plugin"); 
            }

            // Both attributes are required; an entry lacking either fails with a
            // NullReferenceException instead of the not-found message.
            if ( node != null )
            {
                logger.Info("Found the plug-in.");

                _assemblyName = node.Attributes["Assembly"].Value;
                _className    = node.Attributes["Class"].Value;
                found         = true;
            }
            
            if ( !found )
            {
                logger.Info("Plug-in was not found.");

                // The plug-in name fills the {0} placeholder of the resource string.
                string message = string.Format(rm.GetString("Plugin.WFPluginFactory.PluginNotFound"), name);
                throw new Exception(message);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Reads the four request values, builds the plug-in, runs it, writes back any changed form
        /// XML and redirects. Exceptions are logged and rethrown to the page's error handling.
        /// </summary>
        private void Page_Load(object sender, EventArgs ev)
        {
            trace_logger.Entering();

            try
            {
                string         pluginName        = Request["PluginName"];
                string         theReferenceId    = Request["ReferenceId"];
                string         theAssignmentIdString = Request["AssignmentId"];
                string         theFormXml        = Request["FormXml"];

                IWFPluginAction plugin = GetPlugin(pluginName, theReferenceId, theAssignmentIdString, theFormXml);

                // Only for the plug-in named "export process state" (compared case-insensitively)
                // is the form XML replaced by the XML of the assignment's process. Failures here
                // are logged at debug level only, and the posted XML is kept.
                if (pluginName.ToLower() == "export process state")
                {
                    try
                    {
                        SPWeb webContext = SPControl.GetContextWeb(Context);
                        {
                            ZenteVex.SVCore.SVConfigurationContext context = new ZenteVex.SVCore.SVConfigurationContext(webContext.Url);
                            ZenteVex.SharePoint.Impl.ContextWrapper cw = ZenteVex.SharePoint.Impl.SVUtility.GetContextWrapper(context);
                            try
                            {
                                ZenteVex.WorkFlow.WFContext ctx = cw.GetContext();

                                ZenteVex.WorkFlow.WFAssignment a = ZenteVex.WorkFlow.WFAssignment.fetch(ctx, Convert.ToInt64(theAssignmentIdString), context.svDT);
                                ZenteVex.WorkFlow.WFProcess p = ZenteVex.WorkFlow.WFProcess.fetch(ctx, a.getProcessId(), context.svDT);
                                ctx.setXmlSource(new Impl.XmlSourceProcessImpl(p.getId(), p));
                                // ?? keeps the posted XML when the process source yields null.
                                theFormXml = ctx.getXmlSource().GetXml(ctx, context.svDT) ?? theFormXml;
                            }
                            finally
                            {
                                if (cw != null) cw.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("Exception thrown when fetching process XML(Embedded Plugin Page) : " + ex.Message);
                        }
                    }
                }

                // The parameterless event runs first. Only when it returns false is the overload
                // taking the form XML called.
                if (!plugin.OnWorkFlowEvent())
                {
                    plugin.OnWorkFlowEvent(theFormXml);
                }
                // The write-back runs only when the plug-in's FormXml differs, as a string, from
                // theFormXml.
                if ( theFormXml != plugin.FormXml )
                {
                    logger.Info("Form XML was updated.  About to write back to the SharePoint list.");

                    theFormXml = plugin.FormXml;
                    // Before any elevated write, the user needs EditListItems on the item, or must
                    // be privileged for the item's last process. Otherwise an
                    // UnauthorizedAccessException ends the request. Without a reference id this
                    // check is skipped.
                    if ( theReferenceId != null && theReferenceId.Length > 0 )
                    {
                        SPWeb userWeb = SPControl.GetContextWeb(Context);
                        Impl.ReferenceId refId = new ZenteVex.SharePoint.Impl.ReferenceId(theReferenceId);
                        SPListItem userItem = userWeb.Lists[new Guid(refId.GetListGuid())].GetItemById(Convert.ToInt32(refId.GetItemId()));
                        if ( !userItem.DoesUserHavePermissions(SPBasePermissions.EditListItems) && !SVUtility.IsUserPrivilegedForProcess(userWeb, userWeb.CurrentUser.LoginName, SVUtility.GetLastProcessId(theReferenceId, m_oConfigurationContext)) )
                        {
                            throw new UnauthorizedAccessException("Access denied.");
                        }
                    }
                    // The delegate captures theFormXml and theReferenceId and updates only the
                    // FormXml field of the referenced item in the current site and web.
                    Microsoft.SharePoint.SPSecurity.CodeToRunElevated securewriteback = new SPSecurity.CodeToRunElevated(
                        delegate 
                        {
                            using ( Impl.RemoteInterfaceFactory factory = new Impl.RemoteInterfaceFactory() )
                            {
                                Hashtable fields = new Hashtable();
                                fields["FormXml"] = theFormXml;
                                SPWeb webContext = SPControl.GetContextWeb(Context);
                                factory.Loader.UpdateFieldsSimple(fields, theReferenceId, webContext.Site.ID, webContext.ID);
                            }
                        });

                    ZenteVex.SVCore.SVCoreUtility.RunWithElevatedPrivileges(securewriteback);
                }

                // The redirect comes after the write-back, so that a failed write surfaces as an
                // error instead of a redirect.
                SVUtility.DoRedirect(Request["Source"]);

                trace_logger.Exiting();
            }
            catch ( Exception ev2 )
            {
                logger.Error(@"Exception thrown: {0}",    ev2.ToString());
                throw ev2;
            }
        }

        /// <summary>
        /// Load is wired and the configuration context built before base.OnInit, so both are ready
        /// when Page_Load runs.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            InitializeComponent();
            m_oConfigurationContext = new ZenteVex.SVCore.SVConfigurationContext(SPControl.GetContextWeb(Context).Url);
            base.OnInit(e);
        }

        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);
        }
    }
}

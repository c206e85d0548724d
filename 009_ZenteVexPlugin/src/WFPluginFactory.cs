/*
 * Turns a workflow event into a call on a plugin object. The plugin name is looked up in a
 * registry of plugin descriptions, the named assembly is loaded, the named class is instantiated
 * through IWFPluginAction, its properties are filled from two positional argument arrays and its
 * event handler is invoked. EventRaised drives the whole path and must call getPlugInDesc first.
 * That step stores the class name, assembly name and plugin directory in instance fields, and the
 * loading code reads them afterwards. The fields are overwritten on every call, so they always
 * reflect the latest lookup.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Xml;
using ZenteVex.PluginHelper;
using ZenteVex.SVCore;
using System.Runtime.InteropServices;

namespace ZenteVex.Plugin
{
    // An assembly with a non-default constructor can not be marked as ComVisible.
    // In other words, you'll get an error when you try to invoke your constructor
    // from a client.
    public sealed class WFPluginFactory
    {
        /// <summary>
        /// Set from the Class attribute of the matched registry entry and passed to
        /// Assembly.GetType, so it must be the namespace-qualified type name.
        /// </summary>
        private string _className;      // The class name.
        /// <summary>
        /// Set from the Assembly attribute; used as a name for Assembly.Load and as a file name
        /// appended to _pluginDir for Assembly.LoadFrom.
        /// </summary>
        private string _assemblyName;   // The class assembly.

        /// <summary>
        /// Holds the PluginDirectory configuration value from the latest lookup; the file-path
        /// attempt in EventRaised builds on it.
        /// </summary>
        private string _pluginDir;      // The plugin directory.

        // Default constructor.
        public WFPluginFactory() : base()
        {
        }

        /// <summary>
        /// Returns whatever the plugin's OnWorkFlowEvent returns. sourceArgs is read by position: 0
        /// relative URL, 1 web id, 2 list name, 3 combined list and item id, 4 host name. In
        /// assignArgs, 0 is the process id, 1 the assignment id, 2 the arguments string, 3 the
        /// process history table, 4 the assignment history table and 5 the internal tag. Each cast
        /// needs that exact runtime type, for example a boxed long for the ids.
        /// </summary>
        public bool EventRaised(
            string assembly, 
            string className, 
            string pluginName, 
            object[] sourceArgs, 
            object[] assignArgs, 
            string theXml)
        {
            trace_logger.Entering();

            bool isDebug = logger.IsDebugEnabled;
            bool isError = logger.IsErrorEnabled;

            // Get the information about the plugin.
            // Upon return the _className and _assemblyName properties will
            // hold the correct values for the specified plugin.
            logger.Info("About to get the plugin description.");
            if (logger.IsDebugEnabled) logger.Debug("Plugin Name: {0}", pluginName);
            // Must run before any loading below, because it sets the fields those steps read; it
            // throws for an unregistered name, so nothing after it runs then.
            getPlugInDesc(pluginName);
            logger.Info("Got the plugin description.");

            // Load the assembly.
            logger.Info("About to load Assembly.");
            Assembly pluginAssembly;
            
            // First try using the full name.  This will be the case when the 
            // 2nd and following levels of plugins are being used.
            try
            {
                logger.Info("Attempting to use Assembly.Load().");
                // Assembly.Load resolves a name through the normal probing rules; a failure is
                // only logged so the next strategy can be tried.
                pluginAssembly = Assembly.Load(_assemblyName);
            }
            catch (Exception e)
            {
                logger.Info("Exception thrown (continuing): {0}", e.ToString());
                pluginAssembly = null;
            }

            // If the assembly hasn't been loaded, try using a full path.  This will
            // be the case when the top level workflow runs.
            if (pluginAssembly == null)
            {
                try
                {
                    logger.Info("Attempting to use Assembly.LoadFrom() with a full path.");
                    // Joins directory and file with a backslash: directory D:\Plugins and assembly
                    // name Actions.dll give D:\Plugins\Actions.dll.
                    pluginAssembly = Assembly.LoadFrom(_pluginDir + "\\" + _assemblyName);
                }
                catch (Exception e)
                {
                    logger.Info("Exception thrown (continuing): {0}", e.ToString());
                    pluginAssembly = null;
                }
            }

            if (pluginAssembly == null)
            {
                // If the assembly still hasn't been loaded, and the plugin is this
                // assembly, then grab the executing assembly, generally
                // for testing purposes.
                logger.Info("Getting the executing assembly.");
                // Last resort: the assembly that contains this factory, so a plugin class compiled
                // into it can still be found by name.
                pluginAssembly = Assembly.GetExecutingAssembly();
            }
            logger.Info("Loaded Assembly.");

            if (isDebug) logger.Debug("Assembly Name: " + _assemblyName);
            if (isDebug) logger.Debug("Assembly: " + pluginAssembly);
            if (pluginAssembly == null)
            {
                if (isError) logger.Error("Returned Assembly was null.");
            }

            // Get the type from the assembly.
            logger.Info("About to get type.");
            Type type = pluginAssembly.GetType(_className);
            logger.Info("Got type.");
            if (isDebug) logger.Debug("Classname: " + _className);
            if (isDebug) logger.Debug("Type: " + type);
            if (type == null)
            {
                if (isError) logger.Error("Returned Type was null.");
            }

            // Create an instance of the class.
            logger.Info("About to create instance.");
            // Passing false for nonPublic means only a public parameterless constructor is used;
            // the cast succeeds only if the class implements IWFPluginAction.
            IWFPluginAction pluginAction = (IWFPluginAction)Activator.CreateInstance(type, false);
            logger.Info("Created instance.");
            if (isDebug) logger.Debug("IWFPluginAction instantiated: " + pluginAction);
            if (pluginAction == null)
            {
                if (isError) logger.Error("Created IWFPluginAction was null.");
            }

            // Setup values
            // Breakout arguments for more readable code..
            string list_itemid = ((string)sourceArgs[3]);

            string _listId = list_itemid;
            long _itemId = -1;

            // Element 3 packs the list id and item id as "list;item". For "abc;42", k is 3, which
            // gives list id "abc" and item id 42. Without a semicolon the whole string is the list
            // id and the item id stays -1. Everything after the first semicolon must parse as a
            // long.
            int k = list_itemid.IndexOf(";");

            if (k != -1)
            {
                _listId = list_itemid.Substring(0, k);
                _itemId = long.Parse(list_itemid.Substring(k + 1));
            }

            // Set all params
            logger.Info("About to call OnWorkFlowEvent().");

            pluginAction.relativeURL = (string)sourceArgs[0];
            pluginAction.webId = (string)sourceArgs[1];
            pluginAction.listName = (string)sourceArgs[2];

            pluginAction.listId = _listId;
            pluginAction.itemId = (int)_itemId;
            pluginAction.hostName = (string)sourceArgs[4];

            pluginAction.processId = (long)assignArgs[0];
            pluginAction.assignmentId = (long)assignArgs[1];
            pluginAction.arguments = (string)assignArgs[2];
            pluginAction.assignmentHistory = (System.Data.DataTable)assignArgs[4];
            pluginAction.processHistory = (System.Data.DataTable)assignArgs[3];
            pluginAction.internalTag = (int)assignArgs[5];

            bool retval;
            // A non-null XML string selects the overload that takes it; null selects the
            // parameterless one.
            if (theXml != null) 
            {
                retval = pluginAction.OnWorkFlowEvent(theXml);
                logger.Info("Called OnWorkFlowEvent(String).");
            }
            else 
            {
                retval = pluginAction.OnWorkFlowEvent();
                logger.Info("Called OnWorkFlowEvent().");
            }

            trace_logger.Exiting();

            return retval;
        }

        #region Private Methods.

        /// <summary>
        /// Looks up the named plugin and stores its assembly, class and directory in the instance
        /// fields. A plugindesc.xml file in the configured directory takes precedence. Only when
        /// that file is absent is the description fetched from the server configuration of the
        /// default web application. A miss in either source throws with a localized message.
        /// </summary>
        private void getPlugInDesc(string name)
        {
            // Get the plugin directory and try to load the plugin descriptions
            // from there.
            IGlobalConfiguration config =
               GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration();
            string dir = config.GetValue("PluginDirectory");

            _pluginDir = dir;

            string file = dir + "/plugindesc.xml";
            bool found = false;

            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            doc.XmlResolver = null;
            XmlNode node = null;
            if (System.IO.File.Exists(file))
            {
                System.IO.FileStream f = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            
                doc.Load(f);

                // Picks the first Plugin element under the PluginRegistry root whose Name
                // attribute equals the requested name; any later duplicate entry is ignored.
                node = doc.SelectSingleNode("/PluginRegistry/Plugin[@Name='" + name + "']");

                f.Close();
            }
            else
            {
                string GlobalGuid = SVCoreUtility.GetDefaultWebAppGuid();

                RaltaFen.DataAccessLayer.WFServerConfiguration wfconfig = new RaltaFen.DataAccessLayer.WFServerConfiguration(GlobalGuid);

                string xmlcontent = wfconfig.GetPluginXML(name);
                doc.LoadXml(xmlcontent);
                
                // The returned XML is expected to have Plugin as its root element, which this
                // relative path matches from the document node.
                node = doc.SelectSingleNode("Plugin");
            }
            if (node != null)
            {
                // Both attributes are read directly, so an entry lacking either one throws here
                // instead of reaching the not-found message.
                _assemblyName = node.Attributes ["Assembly"].Value;
                _className    = node.Attributes ["Class"].Value;

                found = true;
            }

            // found becomes true only when a node matched, whichever source was used.
            if (!found)
            {
                string message = 
                    string.Format(rm.GetString("Plugin.WFPluginFactory.PluginNotFound"), name);
                throw new Exception(message);
            }
        }

        #endregion

        #region Logging Definitions.

        /// <summary>
        /// Each logger is named after this class; the Trace. and Timer. prefixes give separate
        /// logger names.
        /// </summary>
        private static readonly SVLogger logger = SVLogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());
        private static readonly SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodInfo.GetCurrentMethod().DeclaringType.ToString());

        #endregion

        #region Resources

        /// <summary>
        /// Resource set embedded in this assembly that supplies the localized plugin-not-found
        /// message format.
        /// </summary>
        private static readonly System.Resources.ResourceManager rm =
            new System.Resources.ResourceManager("ZenteVex.Plugin.DalsaLin", Assembly.GetExecutingAssembly());

        #endregion
    }
}

using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace ZenteVex.SVCore
{
  /// <summary>
  /// Hands out the global configuration. A web application's configuration comes from the
  /// configuration file that the registry names for it (ConfigFile0, ConfigFile1, ... under the
  /// current version's key, one file in each web application's folder) and, without one, from that
  /// web application's database. Each configuration is read once and kept until it is invalidated
  /// (one read from a file, until the file changes).
  /// </summary>
  public class GlobalConfigurationFactory
  {
    private GlobalConfigurationFactory ()
    {
    }

    public static GlobalConfigurationFactory GetInstance ()
    {
      return instance;
    }

    /// <summary>
    /// The default configuration: the first configuration file the registry names, or else the
    /// default web application's.
    /// </summary>
    public IGlobalConfiguration GetGlobalConfiguration ()
    {
      return GetGlobalConfiguration (String.Empty);
    }

    public IGlobalConfiguration GetGlobalConfiguration (SVConfigurationContext theContext)
    {
      return GetGlobalConfiguration (theContext == null ? String.Empty : theContext.WebAppGuid.ToString ());
    }

    /// <summary>
    /// thePath is a configuration file, a web application id, or empty for the default.
    /// </summary>
    public IGlobalConfiguration GetGlobalConfiguration (string thePath)
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        logger.Debug ("Path: {0}", thePath);

      string key = (thePath == null ? String.Empty : thePath).ToLowerInvariant ();

      IGlobalConfiguration theReturn;

      lock (cacheLock)
        {
          theReturn = (IGlobalConfiguration) configurations [key];

          if (theReturn == null || theReturn.IsValid () == false)
            {
              logger.Info ("BRANCH: Loading the configuration.");

              theReturn = Load (thePath);
              configurations [key] = theReturn;
            }
        }

      trace_logger.Exiting ();

      return theReturn;
    }

    private static IGlobalConfiguration Load (string thePath)
    {
      if (String.IsNullOrEmpty (thePath))
        {
          foreach (string file in SVServerConfig.GetConfigurationPaths ())
            if (File.Exists (file))
              return GlobalConfigurationImpl.LoadFromFile (file);

          return GlobalConfigurationImpl.LoadFromWebApplication (SVCoreUtility.GetDefaultWebAppGuid ());
        }

      if (File.Exists (thePath))
        return GlobalConfigurationImpl.LoadFromFile (thePath);

      Guid webAppGuid;

      if (!Guid.TryParse (thePath, out webAppGuid))
        throw new FileNotFoundException ("Configuration file not found.", thePath);

      foreach (string file in SVServerConfig.GetConfigurationPaths ())
        if (String.Equals (SVCoreUtility.GetWebAppGuidFromConfig (file), thePath, StringComparison.OrdinalIgnoreCase))
          return GlobalConfigurationImpl.LoadFromFile (file);

      return GlobalConfigurationImpl.LoadFromWebApplication (thePath);
    }

    private static readonly GlobalConfigurationFactory instance = new GlobalConfigurationFactory ();
    private static readonly object cacheLock = new object ();
    private Hashtable configurations = new Hashtable ();

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
  }
}

using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;

using RaltaFen.DataAccessLayer;
using RaltaFen.SQL;

namespace ZenteVex.SVCore
{
  /// <summary>
  /// The global configuration as a table of keys and values, read once from an appSettings file
  /// (configuration/appSettings/add key value) or from the global configuration rows of one web
  /// application's database. Keys are matched without regard to case, as in an appSettings section.
  /// </summary>
  public class GlobalConfigurationImpl : IGlobalConfiguration
  {
    private Hashtable values = new Hashtable (StringComparer.OrdinalIgnoreCase);
    private string path;
    private bool valid = true;
    private DateTime written = DateTime.MinValue;

    /// <summary>
    /// thePath is the file for a file configuration, or the web application id.
    /// </summary>
    private GlobalConfigurationImpl (string thePath)
    {
      this.path = thePath;
    }

    public static GlobalConfigurationImpl LoadFromFile (string thePath)
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        logger.Debug ("Loading the configuration file: {0}", thePath);

      GlobalConfigurationImpl theReturn = new GlobalConfigurationImpl (thePath);

      XmlDocument doc = new XmlDocument ();
      theReturn.written = File.GetLastWriteTimeUtc (thePath);
      doc.Load (thePath);

      foreach (XmlElement add in doc.SelectNodes ("/configuration/appSettings/add"))
        theReturn.values [add.GetAttribute ("key")] = add.GetAttribute ("value");

      trace_logger.Exiting ();

      return theReturn;
    }

    /// <summary>
    /// The rows carry Name and Value. The web application's connection string, kept in the farm,
    /// stands for SqlConnection when the rows do not hold it.
    /// </summary>
    public static GlobalConfigurationImpl LoadFromWebApplication (string theWebAppGuid)
    {
      trace_logger.Entering ();

      if (logger.IsDebugEnabled)
        logger.Debug ("Loading the configuration of web application: {0}", theWebAppGuid);

      GlobalConfigurationImpl theReturn = new GlobalConfigurationImpl (theWebAppGuid);

      DataTable rows = new WFServerConfiguration (theWebAppGuid).GetAllGlobalConfigurations ();

      if (rows != null)
        foreach (DataRow row in rows.Rows)
          theReturn.values [Convert.ToString (row ["Name"])] = Convert.ToString (row ["Value"]);

      if (String.IsNullOrEmpty (theReturn.GetValue ("SqlConnection")))
        theReturn.values ["SqlConnection"] = DBConnection.GetConnectionString (theWebAppGuid);

      trace_logger.Exiting ();

      return theReturn;
    }

    /// <summary>
    /// Returns null for a key that is not set.
    /// </summary>
    public string GetValue (string theKey)
    {
      return (string) values [theKey];
    }

    public string GetValue (string theKey, string theDefault)
    {
      string theReturn = GetValue (theKey);

      if (String.IsNullOrEmpty (theReturn))
        theReturn = theDefault;

      return theReturn;
    }

    /// <summary>
    /// Values written protected carry the magic prefix and are decrypted here; others come back as
    /// they are.
    /// </summary>
    public string GetPValue (string theKey)
    {
      string theValue = GetValue (theKey);

      if (theValue == null)
        return null;

      return Protect.ToInsecureString (Protect.DecryptString (theValue));
    }

    public Hashtable GetHashtable ()
    {
      return values;
    }

    public string GetPath ()
    {
      return path;
    }

    /// <summary>
    /// InstallDirectory of the current version's registry key, or "" when it is not set.
    /// </summary>
    public string GetInstallDirectory ()
    {
      string theReturn = String.Empty;

      RegistryKey key = Registry.LocalMachine.OpenSubKey (@"Software\ZenteVex");

      if (key != null)
        {
          object version = key.GetValue ("CurrentVersion");

          if (version != null)
            {
              RegistryKey subkey = key.OpenSubKey (version.ToString ());

              if (subkey != null)
                {
                  if (subkey.GetValue ("InstallDirectory") != null)
                    theReturn = subkey.GetValue ("InstallDirectory").ToString ();

                  subkey.Close ();
                }
            }

          key.Close ();
        }

      return theReturn;
    }

    /// <summary>
    /// A configuration read from a file is valid only while that file is unchanged.
    /// </summary>
    public bool IsValid ()
    {
      return valid && (written == DateTime.MinValue || File.GetLastWriteTimeUtc (path) == written);
    }

    /// <summary>
    /// The factory reloads an invalidated configuration the next time it is asked for it.
    /// </summary>
    public void Invalidate ()
    {
      valid = false;
    }

    private static SVLogger logger = SVLogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType.ToString());
    private static SVLogger trace_logger = SVLogManager.GetLogger ("Trace."+MethodInfo.GetCurrentMethod().DeclaringType.ToString());
  }
}

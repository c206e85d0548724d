/*
 * Describes a SharePoint web application, built either from a configuration file or from the local
 * farm's web services. The static GetWebApplications overloads run inside SVCoreUtility's
 * elevated-privileges helper, walk each SPWebService in the farm and skip administration web
 * applications. They keep an application according to whether the farm property bag holds a value
 * under RaltaFenConnectionString_ plus its Id. Each kept application becomes an instance through
 * the GUID/URL constructor, with the Default zone IIS path as its home directory. Instances are
 * read-only after construction, and which properties hold data depends on the constructor used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace ZenteVex.SVCore {
    /// <summary>
    /// SVWebApplication class
    /// </summary>
    public class SVWebApplication {
        #region Instance variables
		private string name;
        private string configFile;
        /// <summary>
        /// Folder of the configuration file, or the Default zone IIS path for farm-enumerated
        /// instances.
        /// </summary>
        private String homeDirectory = null;
        private String installDirectory = null;
        /// <summary>
        /// Stays 0 unless the configuration-file constructor sets it.
        /// </summary>
        private long identifier = 0;
        /// <summary>
        /// Set only by the GUID/URL constructor; null for instances built from a configuration
        /// file.
        /// </summary>
        private string webAppGuid;
        private string webAppUrl;
        #endregion

        //Logger definition
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Named like the main logger, with a Trace. prefix; the timer logger below uses a Timer.
        /// prefix.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());

        #region Constructors
        /// <summary>
        /// Create a web application object
        /// </summary>
        /// <param name="theName">Name of web application</param>
        /// <param name="theConfigFile">Configuration file for web application</param>
        /// <param name="theIdentifier">Identifier for web application instance</param>
        /// <param name="theInstallDirectory">ZenteVex installation directory</param>

        public SVWebApplication(string theName, string theConfigFile, long theIdentifier, string theInstallDirectory ) {        
            name = theName;
            configFile = theConfigFile;
            identifier = theIdentifier;
            homeDirectory = (new System.IO.FileInfo(configFile)).Directory.FullName;
            installDirectory = theInstallDirectory;            
        }

        /// <summary>
        /// Used by the farm walk: configFile stays null and identifier stays 0 for these instances.
        /// </summary>
        public SVWebApplication(string theName, string theGuid, string theURL, string theHomeDirectory, string theInstallDirectory)
        {
            name = theName;
            webAppGuid = theGuid;
            webAppUrl = theURL;
            homeDirectory = theHomeDirectory;
            installDirectory = theInstallDirectory;
        }
        #endregion
        #region Static members

        /// <summary>
        /// When the flag is true, this returns the parameterless overload's result unchanged; when
        /// false, it repeats the same walk with the property test inverted, so it returns exactly
        /// the non-administration applications that the other overload leaves out.
        /// </summary>
        public static SVWebApplication[] GetWebApplications(Boolean isWorkflowInstalled)
        {
            trace_logger.Entering();
            List<SVWebApplication> theArrayList = new List<SVWebApplication>();
            if (isWorkflowInstalled)
            {
                return GetWebApplications();
            }
                // The delegate fills theArrayList through the closure, and the list is read after
                // this call, so the result depends on the helper running the delegate before it
                // returns.
                SVCoreUtility.RunWithElevatedPrivileges(delegate()
                {
                    SPServiceCollection theServices = SPFarm.Local.Services;
                    foreach (SPService theService in theServices)
                    {
                        // Other service types are skipped; the cast to SPWebService is needed to
                        // reach WebApplications.
                        if (theService is SPWebService)
                        {
                            SPWebService theWebService = (SPWebService)theService;
                            SPWebApplicationCollection theApps = theWebService.WebApplications;
                            foreach (SPWebApplication theWebApp in theApps)
                            {
                                // The key is the literal prefix, an underscore and the Id's
                                // default GUID text, which is 36 hyphenated characters.
                                string theWorkSpaceDatabase = "RaltaFenConnectionString" + "_" + theWebApp.Id.ToString();
                                // Keeps an application only when the farm has no value under that
                                // key.
                                if (!theWebApp.IsAdministrationWebApplication && SPFarm.Local.Properties[theWorkSpaceDatabase] == null)
                                {

                                    Dictionary<SPUrlZone, SPIisSettings> theSettings = theWebApp.IisSettings;
                                    // Indexing needs a Default zone entry in IisSettings; without
                                    // one, the dictionary throws KeyNotFoundException and the loop
                                    // ends.
                                    String thePath = theSettings[SPUrlZone.Default].Path.FullName;
                                    // The install directory is left empty; the URL is the Default
                                    // zone response URI.
                                    SVWebApplication aWebApplication = new SVWebApplication(theWebApp.Name, theWebApp.Id.ToString(), theWebApp.GetResponseUri(SPUrlZone.Default).AbsoluteUri, thePath, String.Empty);
                                    theArrayList.Add(aWebApplication);
                                }
                            }
                        }
                    }
                });
            trace_logger.Exiting();
            return theArrayList.ToArray();
        }

        /// <summary>
        /// Retrieve list of Web Applications deployed within the SharePoint farm We are not considering the administration web apps
        /// </summary>
        /// <returns>Array of web applications</returns>
        public static SVWebApplication[] GetWebApplications() {

            trace_logger.Entering();
            ArrayList theArrayList = new ArrayList();
            SVCoreUtility.RunWithElevatedPrivileges(delegate() {
                SPServiceCollection theServices = SPFarm.Local.Services;
                foreach (SPService theService in theServices) {
                    if (theService is SPWebService) {
                        SPWebService theWebService = (SPWebService)theService;
                        SPWebApplicationCollection theApps = theWebService.WebApplications;
                        foreach (SPWebApplication theWebApp in theApps) {
                            string theWorkSpaceDatabase = "RaltaFenConnectionString" + "_" + theWebApp.Id.ToString();
                            // Keeps an application only when the farm property bag has a non-null
                            // value for its key.
                            if (!theWebApp.IsAdministrationWebApplication && SPFarm.Local.Properties[theWorkSpaceDatabase] != null) {

                                Dictionary<SPUrlZone, SPIisSettings> theSettings = theWebApp.IisSettings;
                                String thePath = theSettings[SPUrlZone.Default].Path.FullName;
                                SVWebApplication aWebApplication = new SVWebApplication(theWebApp.Name, theWebApp.Id.ToString(), theWebApp.GetResponseUri( SPUrlZone.Default).AbsoluteUri, thePath, String.Empty);
                                theArrayList.Add(aWebApplication);
                            }
                        }
                    }
                }
            });
            trace_logger.Exiting();
            // The typed ToArray converts the untyped list, so a walk that finds nothing yields an
            // empty array rather than null.
            return (SVWebApplication[])theArrayList.ToArray(typeof(SVWebApplication));
        }
        #endregion
        #region Properties
        /// <summary>
        /// Web Application Name
        /// </summary>
        public string Name {
            get { return name; }
        }

        /// <summary>
        /// Web Application configuration file path
        /// </summary>
        public string ConfigFile {
            // Null for instances from the GUID/URL constructor.
            get { return configFile;  }
        }

        /// <summary>
        /// Instance identifier for application
        /// </summary>
        public long Identifier {
            // 0 for farm-enumerated instances.
            get { return identifier; }
        }

        /// <summary>
        /// Web Application Home directory path
        /// </summary>
        public string HomeDirectory {
            get { return homeDirectory; }
        }

        /// <summary>
        /// ZenteVex installation directory
        /// </summary>
        public string InstallDirectory {
            // Empty string for instances returned by GetWebApplications.
            get { return installDirectory; }
        }

        /// <summary>
        /// Web Application GUID
        /// </summary>
        public string WebAppGuid {
            get { return webAppGuid; }
        }
        /// <summary>
        /// Web Application Url
        /// </summary>
        public string WebAppUrl {
            get { return webAppUrl; }
        }

        
        #endregion


    } // end SVWebApplication class
} // end ZenteVex namespace

/*
 * Holds the static helpers the installer uses to check Windows credentials and group membership,
 * build SQL connection strings, read and delete workflow entries in the SharePoint farm property
 * bag, poll solution deployment jobs, choose the install flow, produce a trial license string and
 * restart the timer service across the farm. Most methods read SPFarm.Local directly.
 * RemoveWorkflowFarmStrings and RestartTimerService change farm-wide state. Web application GUIDs
 * are stored as suffixes on RaltaFenConnectionString keys. That key scheme ties together
 * GetWorkflowConfiguredWebAppsGuids, GetWebAppByGuid, GetWorkflowConnections and
 * RemoveWorkflowFarmStrings.
 */
using System;
using System.Xml;
using System.Data.SqlClient;
using System.Reflection;
using System.Collections;
using System.Configuration;
using System.Windows.Forms;
using Microsoft.SharePoint;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
using CodePlex.SharePointInstaller.Resources;
using ZenteVex.WFDatabaseConfigurator;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using ZenteVex.SVCore;
using System.Xml.Schema;
using System.Threading;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;
using Microsoft.SharePoint.Administration.Claims;
using System.Security.Cryptography.X509Certificates;
namespace CodePlex.SharePointInstaller
{
    #region class Helper
    /// <summary>
    /// Class <c>Helper</c>
    /// Used to perform the basic methods and operations needed to setup the Install/Update/Repair/Remove . 
    /// </summary>
    // ************************************** 
    // Handles Installation and Uninstallation 
    // ************************************** 
    class Helper
    {

        /// <summary>
        /// The logger is named after the declaring type. The reflection call resolves to Helper
        /// because field initializers run inside the type's static constructor.
        /// </summary>
        static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// A second logger under a "Trace." prefix, used only for the Entering/Exiting markers, so
        /// method tracing is logged under its own name.
        /// </summary>
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /*Syntax to declare Win32 API  for login */
        [DllImport("advapi32.dll")]
        public static extern bool LogonUser(
             String userName,
             String domainName,
             String password,
             int LogonType,
             int LogonProvider,
             ref IntPtr phToken);
        /// <summary>
        /// Checks the credentials by asking Windows for a logon. Returns true only when LogonUser
        /// succeeds. On a false result or any thrown exception, it logs and shows the
        /// invalid-credentials message before returning false. The wait cursor covers the whole
        /// check and is reset on both paths.
        /// </summary>
        internal static bool VerifyWindowsCredentials(string strUsername, string strPassword, string strDomain)
        {
            logger.Info("Verifying following windows Credentials- Domain : " + strDomain + ", Username: " + strUsername + ", Password: *********");
            Cursor.Current = Cursors.WaitCursor;
            bool result = true;
            IntPtr handle = IntPtr.Zero;
            try
            {
                // Logon type 2 and provider 0 are passed as plain numbers. The boolean result
                // becomes the method's result, so a wrong password, an unknown user or a refused
                // logon all end as false.
                result = LogonUser(strUsername,
                                   strDomain,
                                   strPassword,
                                   2, // LOGON32_LOGON_INTERACTIVE,
                                   0, // LOGON32_PROVIDER_DEFAULT,                         
                                   ref handle);
                handle = IntPtr.Zero;
            }
            catch (Exception ex)
            {
                // Any exception from the P/Invoke, such as the DLL or entry point failing to load,
                // counts as a failed verification instead of escaping to the caller.
                logger.Error("Exception: " + ex.Message, ex);
                result = false;
            }
            if (!result)
            {
                logger.Info(CommonUIStrings.InvalidWindowsCredentials);
                MessageBox.Show(CommonUIStrings.InvalidWindowsCredentials, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                logger.Info("Credentials successfully verified.");
            }
            Cursor.Current = Cursors.Default;
            return result;
        }
        /// <summary>
        /// Function validates user in groups
        /// </summary>
        /// <param name="strUsername"></param>
        /// <param name="strPassword"></param>
        /// <param name="strDomain"></param>
        /// <returns></returns>
        internal static bool ValidateInGroups(string strUsername, string strPassword, string strDomain)
        {
            logger.Info("Validating following windows Credentials- Domain : " + strDomain + ", Username: " + strUsername + ", Password: ********* in three required groups : Administrator, WSS_WPG and WSS_ADMIN_WPG");
            string strMessage = CommonUIStrings.MissingGroups;
            bool userIsValid = true;

            // The role checks must run inside this block, because Dispose undoes the
            // impersonation. Impersonate only logs on when username, password and domain are all
            // non-empty; otherwise the process's own account is tested. A failed logon throws out
            // of this method without any message box.
            using (WindowsImpersonator objImpersonator = new WindowsImpersonator(strUsername, strPassword, strDomain))
            {
                strMessage = string.Format(strMessage, strDomain + "\\" + strUsername);
                objImpersonator.Impersonate();
                WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
                WindowsPrincipal wp = new WindowsPrincipal(currentUser);
                bool isInRole = wp.IsInRole(WindowsBuiltInRole.Administrator);
                if (!isInRole)
                {
                    strMessage += Environment.NewLine + "Administrators";
                }
                // All three checks run even after one fails, so the message names every missing
                // group. For example, a user in Administrators and WSS_WPG but not WSS_ADMIN_WPG
                // gets false, and only WSS_ADMIN_WPG is listed.
                userIsValid = userIsValid && isInRole;
                isInRole = wp.IsInRole("WSS_WPG");
                if (!isInRole)
                {
                    strMessage += Environment.NewLine + "WSS_WPG";
                }
                userIsValid = userIsValid && isInRole;
                isInRole = wp.IsInRole("WSS_ADMIN_WPG");
                if (!isInRole)
                {
                    strMessage += Environment.NewLine + "WSS_ADMIN_WPG";
                }
                userIsValid = userIsValid && isInRole;
            }

            if (!userIsValid)
            {
                logger.Info(strMessage);
                MessageBox.Show(strMessage, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                logger.Info("Credentials successfully verified in all three groups.");
            }
            return userIsValid;
        }



        //returns database connection string
        internal static string GetConnectionString(string pstrDBName, string pstrDBInstanceName, string pstrUsername, string pstrPassword, bool pblnIsTrusted)
        {
            // Builds the string through SqlConnectionStringBuilder, so values are quoted and
            // escaped as needed. Null arguments are replaced by empty strings before being set.
            SqlConnectionStringBuilder objBuilder = new SqlConnectionStringBuilder();
            // Keeps the password out of the ConnectionString of an opened connection.
            objBuilder.PersistSecurityInfo = false;
            // When trusted is set, the Windows account of the running process is used, and any
            // user name or password passed in is ignored.
            if (pblnIsTrusted)
            {
                objBuilder.IntegratedSecurity = true;
            }
            else
            {
                objBuilder.IntegratedSecurity = false;
                objBuilder.UserID = pstrUsername ?? string.Empty;
                objBuilder.Password = pstrPassword ?? string.Empty;
            }
            objBuilder.InitialCatalog = pstrDBName ?? string.Empty;
            objBuilder.DataSource = pstrDBInstanceName ?? string.Empty;
            // Connection attempts give up after 30 seconds.
            objBuilder.ConnectTimeout = 30;
            string strConnectionString = objBuilder.ConnectionString;
            return strConnectionString;
        }



        /// <summary>
        /// Keys are collected first and removed afterwards, because removing from the Hashtable
        /// while enumerating its Keys would make the enumerator throw.
        /// </summary>
        internal static void RemoveWorkflowFarmStrings()
        {
            trace_logger.Entering();
            ArrayList lstToRemove = new ArrayList();
            //Check for farm strings
            foreach (string strProp in SPFarm.Local.Properties.Keys)
            {
                // Prefix matches also catch keys carrying a per-web-app suffix, such as
                // RaltaFenConnectionString_<guid>; RaltaFenID must match exactly.
                if (strProp.StartsWith("TalberenWFVersion") ||
                    strProp.StartsWith("RaltaFenConnectionString") ||
                    strProp.StartsWith("DatabaseImpersonationDomain") ||
                    strProp.StartsWith("DatabaseImpersonationPassword") ||
                    strProp.StartsWith("DatabaseImpersonationUsername") ||
                    strProp.Equals("RaltaFenID"))
                {
                    logger.Info("Found farm property:" + strProp);
                    lstToRemove.Add(strProp);
                }
            }
            //delete the ones found
            foreach (string strToRemove in lstToRemove)
            {
                logger.Info("Removing farm property:" + strToRemove);
                SPFarm.Local.Properties.Remove(strToRemove);
            }
            //update farm
            logger.Info("Updating farm.");
            // Writes the changed property bag back to the farm configuration. The removals above
            // only touch the in-memory farm object until this call.
            SPFarm.Local.Update();
            trace_logger.Exiting();
        }

        //checks whether the timer job is done
        internal static bool WaitForTimerJob(DateTime objStartTime, Guid objSolutionId, InstallerForm objForm)
        {
            // A single call never waits. It returns false while the solution still has a pending
            // job, and true once the last operation ended in deployment, retraction or no action.
            // It throws InstallException for a missing solution or any other result. Every
            // exception, including those raised here, leaves wrapped in a new InstallException
            // with the same message.
            try
            {
                // The timeout is read on each call, so raising JobTimeoutSpan below takes effect
                // on the next check. The cast truncates to whole minutes, so 7.9 becomes 7.
                TimeSpan objTimeOut = TimeSpan.FromMinutes((int)InstallConfiguration.JobTimeoutSpan);

                //get the solution and check whether its job is still running
                SPSolution objSolution = SPFarm.Local.Solutions[objSolutionId];
                if (objSolution == null)
                {
                    throw new InstallException("Expected solution {" + InstallConfiguration.SolutionId.ToString() + "} not found");
                }

                if (objSolution.JobExists)
                {
                    // Elapsed time is measured from the caller's start time. With a 10-minute
                    // span, a job still pending 11 minutes after objStartTime brings up the prompt
                    // on each call until the span is extended or the form closes.
                    if (DateTime.Now > objStartTime.Add(objTimeOut))
                    {
                        var results = MessageBox.Show(CommonUIStrings.JobTimeOutMessage, CommonUIStrings.JobTimeOutMessageTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                        if (results == DialogResult.Yes)
                        {
                            // Answering Yes adds the JobTimeoutSpan app setting to the current
                            // span, so 10 plus 10 gives 20 minutes, still counted from the same
                            // start time.
                            InstallConfiguration.JobTimeoutSpan += Convert.ToDouble(ConfigurationManager.AppSettings["JobTimeoutSpan"]);
                        }
                        else
                        {
                            logger.Error("Error occurrred installExceptionTimeout");
                            // Answering No closes the installer form, and the method still returns
                            // false.
                            objForm.Close();
                        }
                    }
                    return false;
                }


                //get the details
                logger.Info(objSolution.LastOperationDetails);

                //check valid result states
                SPSolutionOperationResult ret = objSolution.LastOperationResult;
                // The details were logged just above, so they are recorded whether this result
                // counts as success or as failure.
                if (ret == SPSolutionOperationResult.DeploymentSucceeded ||
                    ret == SPSolutionOperationResult.RetractionSucceeded ||
                    ret == SPSolutionOperationResult.NoActionPerformed)
                {
                    return true;
                }
                else
                {
                    throw new InstallException(objSolution.LastOperationDetails);
                }
            }
            catch (Exception ex)
            {
                throw new InstallException(ex.Message, ex);
            }
        }

        //retrieves guids of web apps configured for workflow
        public static ArrayList GetWorkflowConfiguredWebAppsGuids()
        {
            // Extracts web application GUIDs from keys named RaltaFenConnectionString_<guid>, so
            // RaltaFenConnectionString_1b2c… yields 1b2c…. A matching key with no underscore after
            // the prefix is added unchanged, since Replace then finds nothing to remove. The list
            // is empty when no key matches.
            trace_logger.Entering();
            ArrayList lstWebAppGuids = new ArrayList();

            //retrieve farm collection
            Hashtable htbProperties = SPFarm.Local.Properties;

            //loop through collection
            foreach (string strKey in htbProperties.Keys)
            {
                if (strKey.StartsWith("RaltaFenConnectionString"))
                {
                    //found one, store it
                    string strWebAppGuid = strKey.Replace("RaltaFenConnectionString" + "_", String.Empty);
                    lstWebAppGuids.Add(strWebAppGuid);
                    logger.Info("Web App guid found: " + strWebAppGuid);
                }
            }

            trace_logger.Exiting();
            return lstWebAppGuids;
        }

        //retrieves web app by its guid
        public static SPWebApplication GetWebAppByGuid(string pstrWebAppGuid)
        {
            // Scans the web applications of every web service and returns the one whose Id string
            // equals the argument exactly. Guid.ToString gives lowercase hyphenated digits without
            // braces, so an uppercase or braced GUID string finds nothing and null is returned.
            trace_logger.Entering();
            SPWebApplication objMatchingWebApp = null;

            //check all web apps, match on guid

            //retrieves a list of services in the farm
            foreach (SPService objService in SPFarm.Local.Services)
            {
                if (objService is SPWebService)
                {
                    //cast output into web service
                    SPWebService webService = (SPWebService)objService;

                    //retrieves a list of web apps in the web application
                    foreach (SPWebApplication objWebApp in webService.WebApplications)
                    {
                        if (objWebApp.Id.ToString().Equals(pstrWebAppGuid))
                        {
                            objMatchingWebApp = objWebApp;
                            // This break only leaves the inner loop; the outer loop continues
                            // through the remaining services.
                            break;
                        }
                    }
                }
            }

            trace_logger.Exiting();
            return objMatchingWebApp;
        }

        // Returns the right flowtype base on certain logic
        internal static InstallerFlowType GetInstallerFlowType(SPSolution pobjSolution)
        {

            // Chooses the flow in this order. Any legacy workflow version in the registry means
            // Upgrade. Otherwise, no solution and no tools means FreshInstallation, no solution
            // but tools means RepairModify, and an installed solution is decided by comparing
            // versions.
            logger.Debug("Getting Installer Flow Type");
            InstallerFlowType intInstallerType;
            string oldWorkflowVersion = RegistryManager.GetOldWorkflowInstalledVersion();
            if (!string.IsNullOrEmpty(oldWorkflowVersion))
            {
                logger.Info("Legacy version exist, hence upgrade");
                intInstallerType = InstallerFlowType.Upgrade;
            }
            //check if there's no solution matching the guid(not installed)
            else if (pobjSolution == null && !RegistryManager.ToolsInstalled())
            {
                logger.Info("Neither solution nor tools are installed hence fresh installation.");
                intInstallerType = InstallerFlowType.FreshInstallation;
            }
            else if (pobjSolution == null && RegistryManager.ToolsInstalled())
            {
                logger.Info("Server not installed and Tools installed showing Repair.");
                intInstallerType = InstallerFlowType.RepairModify;
            }
            else
            {
                logger.Info("Server is insalled.");
                //retrieves the installer version from the resources
                Version objInstallerVersion = InstallConfiguration.InstallerVersion;

                //retrieves the installed version from the sharepoint farm
                Version objSolutionVersion = InstallConfiguration.InstalledSolutionVersion;

                //log the version comparison
                logger.Info("Installer version : {0}", objInstallerVersion != null ? objInstallerVersion.ToString() : "Installer Version is null");
                logger.Info("Solution Version: {0}", objSolutionVersion != null ? objSolutionVersion.ToString() : "Solution Version is null");


                //compare the versions and raise the appropriate flag
                //Flag set for cases when installation is upgraded or downgraded. 
                if ((objInstallerVersion != objSolutionVersion) || (RegistryManager.ToolsInstalled() && objInstallerVersion != InstallConfiguration.InstalledToolVersion))
                {
                    logger.Info("Version mismatch hence upgrade");
                    intInstallerType = InstallerFlowType.Upgrade;
                }
                else
                {
                    logger.Info("Same version hence repair.");
                    intInstallerType = InstallerFlowType.RepairModify;
                }
            }
            logger.Debug("Got Installer Flow Type");
            //return the install flow type
            return intInstallerType;
        }
        /// <summary>
        /// Function to generate the default license key
        /// </summary>
        /// <param name="strHostName"></param>
        /// <returns></returns>
        internal static String GetDefaultLicenseKey(String strHostName)
        {
            // An offset in 100-nanosecond ticks, added to DateTime.Now.Ticks to form the
            // expiration written into the license.
            long trialtime = 38880000000000;

            //Create the RijndaelManaged class

            RijndaelManaged csp = new RijndaelManaged();


            //Convert the key to byte array

            ASCIIEncoding asciiEncoding = new ASCIIEncoding();

            // The key is the ASCII bytes of this string. CreateEncryptor accepts only 16, 24 or 32
            // byte keys, so any change to the string must keep one of those lengths.
            byte[] aesKey = asciiEncoding.GetBytes("<LICENSE_KEY>");

            // The IV is a constant rather than generated per call, so whatever decrypts the
            // license must use this same IV.
            byte[] aesIV = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");

            ICryptoTransform icoder = csp.CreateEncryptor(aesKey, aesIV);

            System.IO.MemoryStream memStream = new System.IO.MemoryStream();

            CryptoStream cStream = new CryptoStream(memStream, icoder, CryptoStreamMode.Write);


            System.IO.StringWriter sw = new System.IO.StringWriter();

            System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(sw);


            // The plaintext is a license element with version, company, expiration and hostname
            // children. Expiration is a tick count written as a decimal string.
            xmlWriter.WriteStartElement("license");


            xmlWriter.WriteElementString("version", "3.0.0");

            xmlWriter.WriteElementString("company", "ABC");

            xmlWriter.WriteElementString("expiration", (DateTime.Now.Ticks + trialtime).ToString());

            xmlWriter.WriteElementString("hostname", strHostName);


            xmlWriter.WriteEndElement();

            // Closing the writer flushes the end tag into sw; reading sw before this could return
            // incomplete XML.
            xmlWriter.Close();

            //The following lines perform the actual encryption

            Byte[] licenseText = asciiEncoding.GetBytes(sw.ToString());

            // The ASCII encoding above turns any non-ASCII character in the host name into '?'
            // before encryption.
            cStream.Write(licenseText, 0, licenseText.Length);

            // Pads and writes the last block. Without this call memStream would lack the final
            // block, and the output could not be decrypted.
            cStream.FlushFinalBlock();


            //Convert the resultsto a Base-64 textual license

            Byte[] licenseData = memStream.ToArray();

            // Base64 turns the ciphertext into text that can be stored and shown.
            string licenseString = Convert.ToBase64String(licenseData);

            return licenseString;
        }

        /// <summary>
        /// Get list of front end servers
        /// </summary>
        /// <param name="pblnIgnoreCurrent">Exclude local server</param>
        /// <returns>Machine Names</returns>
        internal static ArrayList GetSPFrontEndNames(bool pblnIgnoreCurrent)
        {
            // Includes every farm server whose role is not Invalid, not only front ends. The local
            // server is left out only when pblnIgnoreCurrent is true.
            trace_logger.Entering();
            ArrayList lstFronts = new ArrayList();

            //loop through all the front ends in the farm
            foreach (SPServer objServer in SPFarm.Local.Servers)
            {
                if (pblnIgnoreCurrent && objServer == SPServer.Local) continue;
                if (objServer.Role != SPServerRole.Invalid)//Skip servers with an invalid role.
                {
                    string strVal = objServer.Name;
                    lstFronts.Add(strVal);
                    logger.Info("Front end found: " + strVal);
                }
            }
            trace_logger.Exiting();
            return lstFronts;
        }

        /// <summary>
        /// Retrieves Workflow Connections
        /// </summary>
        /// <returns></returns>
        internal static ArrayList GetWorkflowConnections()
        {
            // Returns the decrypted value of every RaltaFenConnectionString key, bare or
            // GUID-suffixed. The order follows the Hashtable's unspecified key order, and the list
            // does not record which key each string came from.
            trace_logger.Entering();
            ArrayList lstConnections = new ArrayList();

            //retrieve farm collection
            Hashtable htbProperties = SPFarm.Local.Properties;

            //initialize sharepoint farm
            SharepointFarmInteractions objSharepointFarmInteractions = new SharepointFarmInteractions();

            string connectionString = string.Empty;
            //loop through collection
            foreach (string strKey in htbProperties.Keys)
            {
                if (strKey.StartsWith("RaltaFenConnectionString"))
                {
                    // There is no catch here, so an exception from Decrypt ends the whole call.
                    connectionString = objSharepointFarmInteractions.Decrypt((SPFarm.Local.Properties[strKey]).ToString());
                    lstConnections.Add(connectionString);
                    logger.Info("Connection string found for key: {0} ", strKey);
                }
            }

            trace_logger.Exiting();
            return lstConnections;
        }

        /// <summary>
        /// Retrieves Workflow AuditLog SQL Server
        /// </summary>
        /// <returns></returns>
        public static string GetWorkflowSQLServer()
        {
            // Works in two lookups. The RaltaFenID farm property gives the default web application
            // ID. A SharepointFarmInteractions bound to that ID then reads
            // RaltaFenConnectionString, and the server is that string's Data Source.
            trace_logger.Entering();
            string workflowSQLServer = string.Empty;
            //Get defaultWebAppID from Farm Properties
            SharepointFarmInteractions objSharepointFarmInteractions = new SharepointFarmInteractions(string.Empty);
            string defaultWebAppID = objSharepointFarmInteractions.GetFarmProperty("RaltaFenID", false);
            logger.Info("Got default webapp ID: {0}", defaultWebAppID);
            //use the default web app
            objSharepointFarmInteractions = new SharepointFarmInteractions(defaultWebAppID);
            //Get database server from Farm Properties
            string farmconnectionString = objSharepointFarmInteractions.GetFarmProperty("RaltaFenConnectionString", true);
            logger.Info("Got connection string.");
            // The builder throws ArgumentException if the stored value is not a valid connection
            // string; an empty string gives an empty DataSource.
            SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(farmconnectionString);
            workflowSQLServer = sb.DataSource;
            logger.Info("Got Workflow SQL Server: {0}", workflowSQLServer);
            trace_logger.Exiting();
            return workflowSQLServer;

        }


        //loads namespaces for manifest parsing 
        public static XmlNamespaceManager LoadXmlNamespace(XmlDocument pXmlDoc)
        {
            // Registers only prefixed declarations on the root element. xmlns:sp="…" adds prefix
            // sp, while a default xmlns declaration and any declarations on child elements are not
            // added.
            trace_logger.Entering();
            XmlNamespaceManager objXmlNsManager = new XmlNamespaceManager(pXmlDoc.NameTable);

            //Loop through each attribute in the root
            foreach (XmlAttribute objAttrb in pXmlDoc.DocumentElement.Attributes)
            {
                //Look for the ones beginning with "xmlns"
                if (objAttrb.Name.IndexOf("xmlns:") == 0)
                {
                    //Add it to the manager list
                    string tmpAttrbName = objAttrb.Name.Substring(6);

                    objXmlNsManager.AddNamespace(tmpAttrbName, objAttrb.Value);
                    logger.Info("Found namespace: {0}", tmpAttrbName);
                }
            }
            trace_logger.Exiting();
            return objXmlNsManager;
        }

        /// <summary>
        /// Restarts Timer Service 
        /// </summary>
        public static bool RestartTimerService()
        {

            // Returns true only if every timer service instance was stopped and started without
            // error. A failure on one machine is logged, and the loop goes on with the others.
            bool result = true;
            Dictionary<string, string> MachineServiceName = new Dictionary<string, string>();

            //Get instances associated with the timer service
            SPServiceInstanceDependencyCollection objInstances = SPFarm.Local.TimerService.Instances;

            //Loop through each one, get the machine name for that service instance, start the service on the machine
            foreach (SPServiceInstance objInstance in objInstances)
            {
                logger.Info("Machine name: {0}, Service Name: {1}", objInstance.Server.DisplayName, objInstance.Service.Name);
                // Keys are server display names, so an instance whose display name was already
                // added makes Add throw. This loop is outside the try, so that exception leaves
                // the method before any service is restarted.
                MachineServiceName.Add(objInstance.Server.DisplayName, objInstance.Service.Name);
            }
            logger.Info("About to restart sharepoint timer services.");
            foreach (KeyValuePair<string, string> keyValue in MachineServiceName)
            {
                try
                {
                    // Binds to the service by name on the remote machine. A missing service or
                    // machine only shows up when Status is first read, which throws into the
                    // catch.
                    ServiceController objServiceController = new ServiceController(keyValue.Value, keyValue.Key);
                    if (objServiceController != null)
                    {
                        logger.Info("About to stop on Machine name: {0}, Service Name: {1}, Status: {2}", keyValue.Key, keyValue.Value, objServiceController.Status.ToString());
                        // Only a Running service is stopped first. Any other state goes straight
                        // to Start, which throws if the service is not actually stopped, and that
                        // counts as a failure.
                        if (objServiceController.Status == ServiceControllerStatus.Running)
                        {
                            objServiceController.Stop();
                            // WaitForStatus throws if the state is not reached within 30 seconds,
                            // and the catch records that as a failure for this machine.
                            objServiceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));
                        }
                        logger.Info("Machine name: {0}, Service Name: {1}, Status: {2}", keyValue.Key, keyValue.Value, objServiceController.Status.ToString());
                        logger.Info("About to start on Machine name: {0}, Service Name: {1}, Status: {2}", keyValue.Key, keyValue.Value, objServiceController.Status.ToString());
                        objServiceController.Start();
                        objServiceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));
                        logger.Info("Started on Machine name: {0}, Service Name: {1}, Status: {2}", keyValue.Key, keyValue.Value, objServiceController.Status.ToString());
                    }
                    else
                    {
                        logger.Info("Service {0}, not found on machine {1}.", keyValue.Value, keyValue.Key);
                        result = false;
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    logger.Error("An error occured on machine {0}: {1}, Stack Trace:{2}.", keyValue.Key, ex.Message, ex.StackTrace);
                }


            }
            return result;
        }


    }//end class
    #endregion class Helper
}//end namespace

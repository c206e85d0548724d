/*
 * Installs the workflow web content into every IIS zone of the job's web application and prepares
 * that site's configuration and file permissions. Execute hands one delegate to
 * SVCoreUtility.RunWithElevatedPrivileges. The delegate first tries to give a configured
 * impersonation account a full-control web application policy. Then, for each zone that has no
 * install marker, it copies files from the hive's WorkflowRoot folder and patches web.config
 * through MakeTrustLevelChangesAndObdaRix, which builds wss_zentevex.config with
 * AddZenteVexPolicies. Only after that does it save WFTimerJobActivation.xml with
 * Installed="true", which IsWorkflowInstalled reads to skip the zone on later runs, and set NTFS
 * rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using RaltaFen.DataAccessLayer;
using ZenteVex.SVCore;
using System.Collections;
using System.Runtime.InteropServices;

namespace ZenteVex.SharePoint.SPTimerJob
{
    /// <summary>
    /// SPTimerJob for Activation
    /// </summary>
    [Guid("F984B383-BAE7-481F-88D1-48D58535EBAC")]
    public class WFTimerJobActivation : SPJobDefinition
    {
        // Job name.
        public static string JobName = "Talberen Workflow Timer Job- Feature activation";

        //The logger
        static SVLogger logger = SVLogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Method entry and exit go to this "Trace."-prefixed logger in every non-constructor
        /// method, so that tracing can be switched on or off apart from the main logger.
        /// </summary>
        static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Created under a "Timer."-prefixed name. It is not used anywhere in the code shown in
        /// this class.
        /// </summary>
        static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.ToString());

        /// <summary>
        /// Parameterless constructor. Used for While serializing using Runtime.Serialisation
        /// </summary>
        public WFTimerJobActivation() { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="jobName"></param>
        /// <param name="service"></param>
        /// <param name="server"></param>
        /// <param name="targetType"></param>
        public WFTimerJobActivation(string jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// The base class gets no server and SPJobLockType.None, so the job is tied to the web
        /// application rather than to one machine. Title is set to the job name so the job's
        /// display name matches it.
        /// </summary>
        public WFTimerJobActivation(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            this.Title = jobName;
        }

        /// <summary>
        /// Same as the constructor above, except that the caller picks the server and the lock
        /// type. Title is again copied from jobName.
        /// </summary>
        public WFTimerJobActivation(string jobName, SPWebApplication webApplication, SPServer server, SPJobLockType jobType)
            : base(jobName, webApplication, server, jobType)
        {
            this.Title = jobName;
        }

        /// <summary>
        /// Activates the workflow feature on the web application.
        /// </summary>
        /// <param name="targetInstanceId"></param>
        public override void Execute(Guid targetInstanceId)
        {
            // The delegate built below captures this, so every use of this.WebApplication inside
            // it refers to the web application the job was created for.
            SPSecurity.CodeToRunElevated elevatedCode = null;

            // Exiting at the end is reached only on success, because the catch block rethrows.
            trace_logger.Entering();
            try
            {
                if (null == elevatedCode)
                {
                    elevatedCode = new SPSecurity.CodeToRunElevated(delegate() { 
                        //we first need to add policy for installation account.
                        try
                        {
                            // The policy step has its own try, so a failure here is only logged as
                            // a warning and the file copying still runs.
                            logger.Info("Going to add policy for user.");
                            SPPolicyRole fullPolicy = null;
                            // Picks the first policy role, in enumeration order, that denies
                            // nothing and grants the full permission mask. If no role matches,
                            // fullPolicy stays null and no policy is added.
                            foreach (SPPolicyRole policyRole in this.WebApplication.PolicyRoles)
                            {
                                if (policyRole.DenyRightsMask == SPBasePermissions.EmptyMask && (long)policyRole.GrantRightsMask == (long)SPBasePermissions.FullMask)
                                {
                                    logger.Info("Got policy role.");
                                    fullPolicy = policyRole;
                                    break;
                                }
                            }
                            if (null != fullPolicy)
                            {
                                // Both parts of the account come from the global configuration of
                                // the default web application. For example, domain "DOMAIN" and
                                // username "svc" give "DOMAIN\svc". If both values are empty, the
                                // string is just "\".
                                string oGuid = SVCoreUtility.GetDefaultWebAppGuid();
                                WFServerConfiguration oConfiguration = new WFServerConfiguration(oGuid);
                                string domain = oConfiguration.GetGlobalConfiguration("SharePointImpersonationDomain");
                                string username = oConfiguration.GetGlobalConfiguration("SharePointImpersonationUsername");
                                string imperUsername= domain + "\\" + username;
                                logger.Info("Setting policy for:" + imperUsername);
                                // The same string is passed as the login name and as the display
                                // name. The new policy is bound to the full-control role, and
                                // Update then saves the changed policy collection. Without Update
                                // the binding would not be stored.
                                SPPolicy policy = this.WebApplication.Policies.Add(imperUsername, imperUsername);
                                policy.PolicyRoleBindings.Add(fullPolicy);
                                this.WebApplication.Update();
                                
                                logger.Info("Provided policy.");
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warn("Error while adding policy for user. " + ex.Message);
                        }

                        // There is one IIS settings entry per zone of the web application. Each
                        // zone's physical path is handled on its own, and the marker file decides
                        // whether that path still needs work.
                        string wwwRootDirectoryDestination = string.Empty;
                        // We need to activate on each of the servers that belongs to the farm.
                        foreach (KeyValuePair<SPUrlZone, SPIisSettings> objIisSetting in this.WebApplication.IisSettings)
                        {
                            // If a zone's physical path cannot be read, the error is logged and
                            // only that zone is skipped.
                            try
                            {
                                SPIisSettings objSelectedIisSetting = objIisSetting.Value;
                                wwwRootDirectoryDestination = objSelectedIisSetting.Path.FullName;
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Continuing.An error occurred in the timer job for activating the feature : {0}", ex.Message);
                                continue;
                            }

                            string hivePath = string.Empty;
                            // A zone whose marker says Installed="true" is skipped entirely: no
                            // copying, no web.config change and no permission changes.
                            if (!IsWorkflowInstalled(wwwRootDirectoryDestination))
                            {
                                // This is the root of the version-15 SharePoint setup folder (the
                                // hive). Every source path below is built from it, and the same
                                // value is passed on as webServerExtensionsPath.
                                hivePath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                                // The marker XML is built in memory. The TimerJob root element
                                // stays open until near the end of this block, and the Files,
                                // OldTrustNode and Workflow sections are written into it in that
                                // order.
                                StringWriter stringWriter = new StringWriter();
                                XmlTextWriter writer = new XmlTextWriter(stringWriter);
                                writer.WriteStartElement("TimerJob");
                                string wwwRootDirectorySource = Path.Combine(hivePath, "WorkflowRoot\\wwwRoot");
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("hivePath: " + hivePath);
                                    logger.Debug("wwwRootDirectorySource: " + wwwRootDirectorySource);
                                    logger.Debug("wwwRootDirectoryDestination: " + wwwRootDirectoryDestination);
                                }
                                // A missing source folder throws. The exception leaves the
                                // delegate, so this zone and any zones after it are not processed.
                                if (!Directory.Exists(wwwRootDirectorySource))
                                {
                                    logger.Info("www root folder does not exist at: " + wwwRootDirectorySource);
                                    throw new Exception("There is a problem with the installation.");
                                }
                                logger.Info("Copying hive\\WorkflowRoot\\wwwroot to virtual directory.");
                                logger.Info("Making directories.");
                                string createdDirectory = string.Empty;
                                logger.Info("Copying hive\\WorkflowRoot\\wwwroot to virtual directory.");
                                logger.Info("Making directories.");
                                // The whole folder tree is recreated at the destination before any
                                // file is copied, so every File.Copy below finds its target
                                // folder. The path is mapped by swapping the source prefix for the
                                // destination. For example, "<hive>\WorkflowRoot\wwwRoot\bin\x"
                                // becomes "<dest>\bin\x".
                                foreach (string _directory in Directory.GetDirectories(wwwRootDirectorySource, "*", SearchOption.AllDirectories))
                                {
                                    createdDirectory = _directory.Replace(wwwRootDirectorySource, wwwRootDirectoryDestination);
                                    if (!Directory.Exists(createdDirectory))
                                    {
                                        Directory.CreateDirectory(createdDirectory);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("directory created successfully: " + createdDirectory);
                                        }
                                    }
                                }


                                logger.Info("Copying files.");
                                writer.WriteStartElement("Files");
                                // Every file is copied with overwrite. Each one gets its own try,
                                // so one failed copy is logged and the rest still run. A
                                // successful copy is recorded as a File element whose Path is the
                                // destination path.
                                foreach (string _copiedFiles in Directory.GetFiles(wwwRootDirectorySource, "*.*", SearchOption.AllDirectories))
                                {
                                    try
                                    {
                                        writer.WriteStartElement("File");
                                        createdDirectory = _copiedFiles.Replace(wwwRootDirectorySource, wwwRootDirectoryDestination);
                                        File.Copy(_copiedFiles, createdDirectory, true);
                                        writer.WriteAttributeString("Path", createdDirectory);
                                        writer.WriteEndElement();

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug(_copiedFiles + " copied to: " + createdDirectory);
                                        }
                                    }
                                    catch (Exception ex01)
                                    {
                                        logger.Error("error occurred while copying file: " + _copiedFiles + " to: " + createdDirectory, ex01);
                                    }
                                }

                                // Create directoreis required by application
                                string appTempDir = Path.Combine(wwwRootDirectoryDestination, "zentevex");
                                // These three folders are created under "<dest>\zentevex". Later
                                // in this block they get full control for BUILTIN\Users, with
                                // inheritance.
                                string[] dirsToBeCreated = new string[] { "chart", "form", "images" };

                                foreach (string appDir in dirsToBeCreated)
                                {
                                    string appDirPath = Path.Combine(appTempDir, appDir);
                                    if (false == Directory.Exists(appDirPath))
                                    {
                                        Directory.CreateDirectory(appDirPath);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("directory created successfully: {0}",appDirPath);
                                        }
                                    }
                                }

                                //Copying Webpart
                                string webpartDir = Path.Combine(hivePath, @"WorkflowRoot\WebParts\wpcatalog");
                                // If the catalog folder is missing, it is filled by extracting the
                                // web part cab file from the same hive folder before the files are
                                // listed.
                                if (!Directory.Exists(webpartDir))
                                {
                                    logger.Info("Webpart directory not found.");
                                    ExtractWebpartFiles(hivePath);
                                }
                                DirectoryInfo srcDir = new DirectoryInfo(webpartDir);
                                // GetFiles lists only the top level of the catalog folder;
                                // subfolders are not searched.
                                FileInfo[] files = srcDir.GetFiles();
                                string destDir = Path.Combine(wwwRootDirectoryDestination, "wpcatalog");
                                if (!Directory.Exists(destDir))
                                {
                                    Directory.CreateDirectory(destDir);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("directory created successfully: {0}",destDir);
                                    }
                                }
                                foreach (FileInfo file in files)
                                {
                                    // Only .dwp files are copied. The extension is lowercased
                                    // first, so ".DWP" also matches. Each copy is added to the
                                    // same Files element as the wwwroot files.
                                    if (file.Extension.ToLower() == ".dwp")
                                    {
                                        writer.WriteStartElement("File");
                                        logger.Info("About to copy file:{0}", file.FullName);
                                        File.Copy(file.FullName, Path.Combine(destDir, file.Name), true);
                                        writer.WriteAttributeString("Path", Path.Combine(destDir, file.Name));
                                        writer.WriteEndElement();
                                    }
                                }

                                // This closes the Files element opened before the wwwroot copy, so
                                // it lists both the site files and the web part files.
                                writer.WriteEndElement();

                                // A failure while copying the logging configuration files is
                                // logged with its stack trace and does not stop the install.
                                try
                                {
                                    logger.Info("Copying Nlog files.");
                                    CopyNlogFiles(wwwRootDirectoryDestination);
                                    logger.Info("Copied.");

                                }
                                catch (Exception ex)
                                {
                                    logger.Error("Error occurred:" + ex.StackTrace,ex);
                                }

                                string oldTrustNode = string.Empty;
                                string webConfigPath = Path.Combine(wwwRootDirectoryDestination, "web.config");

                                // This rewrites web.config and the custom policy file, and it
                                // returns the original trust element as text. It throws if
                                // web.config is missing. That happens before the marker is saved,
                                // so the zone is retried on the next run.
                                MakeTrustLevelChangesAndObdaRix(webConfigPath, hivePath, out oldTrustNode);

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("oldTrustNode: " + oldTrustNode);
                                }

                                // The original trust element is stored as text so it can be put
                                // back later. It stays empty when the trust level was already full
                                // or wss_zentevex.
                                writer.WriteStartElement("OldTrustNode");
                                writer.WriteStartElement("TrustNode");
                                writer.WriteAttributeString("Value", oldTrustNode);
                                writer.WriteEndElement();
                                writer.WriteEndElement();

                                // IsWorkflowInstalled looks for exactly this element at
                                // /TimerJob/Workflow and this attribute value.
                                writer.WriteStartElement("Workflow");
                                writer.WriteAttributeString("Installed", "true");
                                writer.WriteEndElement();

                                // Closing the root element and then the writer flushes everything
                                // into stringWriter, so the ToString call below sees the complete
                                // document.
                                writer.WriteEndElement();
                                writer.Close();

                                string myXMLfragment = stringWriter.ToString();

                                // The fragment is loaded into an XmlDocument before saving. A
                                // malformed fragment therefore throws here, before any marker file
                                // is deleted or written.
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(myXMLfragment);

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Xml generated: " + myXMLfragment);
                                }
                                string filePath = Path.Combine(wwwRootDirectoryDestination, "WFTimerJobActivation.xml");
                                // Any earlier marker is deleted before the new one is saved, so
                                // the file holds only this run's record.
                                if (File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("WFactivationFiles.xml exists. Deleted file.");
                                    }
                                }
                                doc.Save(filePath);

                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Xml file saved to: " + filePath);
                                }

                                //Provide permission only to the temp folder.
                                string zenteVexRootPath = string.Empty;
                                // This temp folder under the hive is the same path that
                                // AddZenteVexPolicies adds to wss_zentevex.config as a FullTrust
                                // file URL. Here it gets full control for BUILTIN\Users, inherited
                                // by its contents.
                                zenteVexRootPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                                zenteVexRootPath = Path.Combine(zenteVexRootPath, "WorkflowRoot\\temp");
                                if (!Directory.Exists(zenteVexRootPath))
                                {
                                    Directory.CreateDirectory(zenteVexRootPath);
                                }

                                ProvideFolderPermissions(zenteVexRootPath, true, WellKnownSidType.BuiltinUsersSid, true);
                                
                                string zenteVexPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                                
                                //Now providing permission only to folders requiring permissions. There was a bug where we were providing read permissions
                                //to whole c drive.
                                ProvideFolderPermissions(wwwRootDirectoryDestination, false, WellKnownSidType.BuiltinUsersSid, false);
                                ProvideFolderPermissions(Path.Combine(wwwRootDirectoryDestination, "zentevex"), false, WellKnownSidType.BuiltinUsersSid, false);
                                ProvideFolderPermissions(Path.Combine(wwwRootDirectoryDestination, "zentevex\\form"), true, WellKnownSidType.BuiltinUsersSid, true);
                                ProvideFolderPermissions(Path.Combine(wwwRootDirectoryDestination, "zentevex\\images"), true, WellKnownSidType.BuiltinUsersSid, true);
                                ProvideFolderPermissions(Path.Combine(wwwRootDirectoryDestination, "zentevex\\chart"), true, WellKnownSidType.BuiltinUsersSid, true);
                                // StructureMap.config in the site root gets a read rule for
                                // BUILTIN\Users, but only if the file exists.
                                ProvideFilePermissions(Path.Combine(wwwRootDirectoryDestination,"StructureMap.config"),false, WellKnownSidType.BuiltinUsersSid);

                                // The hive's WorkflowRoot\Config folder gets read access for
                                // BUILTIN\Users, inherited by everything inside it.
                                ProvideFolderPermissions(Path.Combine(zenteVexPath, @"WorkflowRoot\Config"), false, WellKnownSidType.BuiltinUsersSid, true);
                            }
                        }

                        return;

                    });
                }
                // The delegate runs through the project's elevation helper, so the file, policy
                // and ACL work runs with that helper's elevated rights.
                SVCoreUtility.RunWithElevatedPrivileges(elevatedCode);
            }
            catch (Exception ex)
            {
                // The error is logged with its stack trace and then rethrown, so the timer service
                // records the run as failed.
                logger.Error("An error occurred in the timer job for activating the feature: {0}", ex.Message);
                logger.Error(ex.StackTrace);
                throw ex;
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Is Workflow installed
        /// </summary>
        /// <param name="wwwRootDirectoryDestination"></param>
        /// <returns></returns>
        private bool IsWorkflowInstalled(String wwwRootDirectoryDestination)
        {
            trace_logger.Entering();

            // Returns true only when the marker file exists, contains /TimerJob/Workflow, and that
            // element's Installed attribute equals "true", ignoring case. Every other case returns
            // false, so the activation code runs. A marker that is not well-formed XML makes
            // LoadXml throw.
            string filePath = Path.Combine(wwwRootDirectoryDestination, "WFTimerJobActivation.xml");
            logger.Info("WFTimerJobActivation.xml path {0}.", filePath);
            if (File.Exists(filePath))
            {
                logger.Info("WFTimerJobActivation.xml found at path {0}.", filePath);
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(File.ReadAllText(filePath));
                logger.Info("About to find /TimerJob/Workflow node in WFTimerJobActivation.xml");
                XmlNode node = xmlDoc.SelectSingleNode("/TimerJob/Workflow");
                if (node != null)
                {
                    logger.Info("Found /TimerJob/Workflow node in WFTimerJobActivation.xml");
                    logger.Info("About to find Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml");
                    XmlAttribute attr = node.Attributes["Installed"];
                    if (attr != null)
                    {
                        logger.Info("Found Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml");
                        string exists = attr.Value.ToString();
                        logger.Info("Value of Installed attribute - {0}", exists);

                        // Invariant-culture, case-insensitive comparison. "True" and "TRUE" count
                        // as installed, while "yes" or an empty value do not.
                        if (string.Compare("true", exists, StringComparison.InvariantCultureIgnoreCase) == 0)
                        {
                            logger.Info("Installed attribute is true, so not running TimerJob Activation Code.");
                            return true;
                        }
                    }
                    else
                    {
                        logger.Info("Not found Installed attribute /TimerJob/Workflow node in WFTimerJobActivation.xml. Running TimerJob Activation code now.");
                    }
                }
            }
            trace_logger.Exiting();
            return false;
        }

        /// <summary>
        /// Provide folder permissions
        /// </summary>
        /// <param name="pstrPath"></param>
        /// <param name="pblnFullControl"></param>
        /// <param name="pblnTypeOfUsers"></param>
        /// <param name="pblnInherit"></param>
        private void ProvideFolderPermissions(string pstrPath, bool pblnFullControl, WellKnownSidType pblnTypeOfUsers, bool pblnInherit)
        {
            trace_logger.Entering();
            // A path that does not exist is skipped without error. In that case no rule is added
            // and the method just returns.
            if (Directory.Exists(pstrPath))
            {
                DirectorySecurity oDirectorySecurity = Directory.GetAccessControl(pstrPath);

                // The domain SID is null, which is accepted for built-in SIDs such as
                // BuiltinUsersSid.
                SecurityIdentifier oSecurityIdentifier = new SecurityIdentifier(pblnTypeOfUsers, null);

                // With no inheritance flags, the rule covers only the folder itself. With
                // container and object inheritance, subfolders and files get it as well.
                // PropagationFlags.None keeps the rule on the folder too.
                InheritanceFlags oInheritanceFlags = InheritanceFlags.None;
                if (pblnInherit)
                {
                    oInheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                }
                if (pblnFullControl)
                {
                    // AddAccessRule merges the new allow rule into the rules already on the
                    // folder. It does not replace them. SetAccessControl below then writes the
                    // combined list back.
                    oDirectorySecurity.AddAccessRule(new FileSystemAccessRule(oSecurityIdentifier, FileSystemRights.FullControl,
                                                                           oInheritanceFlags, PropagationFlags.None, AccessControlType.Allow));
                }
                else
                {
                    oDirectorySecurity.AddAccessRule(new FileSystemAccessRule(oSecurityIdentifier, FileSystemRights.Read,
                                                                           oInheritanceFlags, PropagationFlags.None, AccessControlType.Allow));
                }
                Directory.SetAccessControl(pstrPath, oDirectorySecurity);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Provide file permissions
        /// </summary>
        /// <param name="pstrPath"></param>
        /// <param name="pblnFullControl"></param>
        /// <param name="pblnTypeOfUsers"></param>
        private void ProvideFilePermissions(string pstrPath, bool pblnFullControl, WellKnownSidType pblnTypeOfUsers)
        {
            trace_logger.Entering();
            // Same pattern as the folder version, but files take no inheritance flags. A missing
            // file is skipped without error.
            if (File.Exists(pstrPath))
            {
                FileSecurity oFileSecurity = File.GetAccessControl(pstrPath);

                SecurityIdentifier oSecurityIdentifier = new SecurityIdentifier(pblnTypeOfUsers, null);
                if (pblnFullControl)
                {
                    oFileSecurity.AddAccessRule(new FileSystemAccessRule(oSecurityIdentifier, FileSystemRights.FullControl,
                                                                         InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                }
                else
                {
                    oFileSecurity.AddAccessRule(new FileSystemAccessRule(oSecurityIdentifier, FileSystemRights.Read,
                                                                         InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                }
                File.SetAccessControl(pstrPath, oFileSecurity);
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// gets xmlnode content in string format
        /// </summary>
        /// <param name="theNode"></param>
        /// <returns></returns>
        private String GetString(XmlNode theNode)
        {
            trace_logger.Entering();
            // Writes the node with indentation into a string. An XmlDocument is also an XmlNode,
            // so the same method serializes a single trust element or all of web.config. Flush
            // must run before ToString, or buffered output would be lost.
            StringWriter writer = new StringWriter();
            XmlTextWriter theXmlTextWriter = new XmlTextWriter(writer);
            theXmlTextWriter.Formatting = System.Xml.Formatting.Indented;
            theNode.WriteTo(theXmlTextWriter);
            theXmlTextWriter.Flush();
            trace_logger.Exiting();
            return writer.ToString();
        }

        /// <summary>
        /// Making trust level changes and ObdaRix changes
        /// </summary>
        /// <param name="webConfigPath"></param>
        /// <param name="webServerExtensionsPath"></param>
        /// <param name="oldTrustNode"></param>
        private void MakeTrustLevelChangesAndObdaRix(string webConfigPath, string webServerExtensionsPath, out string oldTrustNode)
        {
            trace_logger.Entering();

            //By default old trust node is empty
            oldTrustNode = string.Empty;

            // Throws when the site has no web.config. Execute lets this propagate, so the marker
            // file is not written.
            if (!File.Exists(webConfigPath))
            {
                throw new Exception("Unable to find web.config for this web application.");
            }
            logger.Info("web.config file exists.");
            var theXmlDocument = new XmlDocument();
            theXmlDocument.LoadXml(File.ReadAllText(webConfigPath));

            string errorModulePath = "/configuration/system.webServer/modules";
            logger.Info("The error module path: {0}.", errorModulePath);
            // The module is added only when no entry named BelraTor exists, so reruns don't
            // duplicate it.
            XmlNode obdaRixNode = theXmlDocument.SelectSingleNode(errorModulePath + @"/add[@name='BelraTor']");
            // The new module is inserted before the first existing add element, so it becomes the
            // first listed module. If there is no system.webServer/modules element, the node is
            // built but never attached.
            if (obdaRixNode == null)
            {
                //Add obdaRixNode node
                string sTypeVal = string.Empty;

                // Assembly-qualified type name of the module being registered. It is used exactly
                // as written.
                sTypeVal = "BelraTor.ObdaRix,BelraTor,Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";

                var newModuleNode = theXmlDocument.CreateElement("add");

                //Append Name
                var nameAttr = theXmlDocument.CreateAttribute("name");
                nameAttr.Value = "BelraTor";
                logger.Info("Name attribute: {0}", nameAttr.Value);
                newModuleNode.Attributes.Append(nameAttr);

                //Append Type
                var typeAttr = theXmlDocument.CreateAttribute("type");
                typeAttr.Value = sTypeVal;
                logger.Info("Type attribute: {0}", sTypeVal);
                newModuleNode.Attributes.Append(typeAttr);

                XmlNode moduleNode = theXmlDocument.SelectSingleNode(errorModulePath);
                if (moduleNode != null)
                {
                    logger.Info("Error module is not null.");
                    XmlNode childNode = theXmlDocument.SelectSingleNode(errorModulePath + "/add");
                    if (childNode != null)
                    {
                        moduleNode.InsertBefore(newModuleNode, childNode);
                    }
                    else
                    {
                        moduleNode.AppendChild(newModuleNode);
                    }
                }
            }

            // Everything from here to the write-back depends on a trust element. If none exists,
            // web.config is not rewritten at all, and the module added above is not saved either.
            XmlNode theTrustNode = theXmlDocument.SelectSingleNode(@"/configuration/system.web/trust");
            if (theTrustNode != null)
            {
                logger.Info("Trust node not null.");
                // A missing level attribute is treated as "", which takes the first branch. Since
                // no securityPolicy entry is likely to match an empty name, the load at the policy
                // file then needs an existing wss_zentevex.config.
                var trustLevel = theTrustNode.Attributes["level"] != null ? theTrustNode.Attributes["level"].Value : "";

                // The trust level is lowercased before comparing, so "WSS_ZenteVex" written below
                // matches "wss_zentevex" on later runs and takes the update branch instead.
                if (trustLevel.ToLower() != "full" && trustLevel.ToLower() != "wss_zentevex")
                {
                    // The current level's policy file is found through securityPolicy. Its
                    // contents become the starting point for wss_zentevex.config.
                    XmlNode policyFileNode = theXmlDocument.SelectSingleNode(@"/configuration/system.web/securityPolicy/trustLevel[@name='" + trustLevel + "']");
                    if (policyFileNode != null)
                    {
                        string policyFile = policyFileNode.Attributes["policyFile"].Value;
                        string policyFileContents = null;
                        using (var sr = new StreamReader(policyFile))
                        {
                            policyFileContents = sr.ReadToEnd();
                            sr.Close();
                        }

                        if (policyFileContents != null)
                        {
                            // The copy goes to "<hive>\CONFIG\wss_zentevex.config". Any older copy
                            // is deleted first, so each first-time switch starts again from the
                            // site's current policy.
                            if (File.Exists(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config"))
                            {
                                File.Delete(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config");
                            }
                            using (var sw = new StreamWriter(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config"))
                            {
                                sw.Write(policyFileContents);
                                sw.Flush();
                                sw.Close();
                            }
                        }
                    }

                    var newPolicyConfig = new XmlDocument();
                    // This load needs wss_zentevex.config to exist. When no securityPolicy entry
                    // matched, it must already be there from an earlier install, or the load
                    // throws.
                    newPolicyConfig.Load(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config");
                    // zenteVexRoot is "<hive>\WorkflowRoot", and the temp folder granted FullTrust
                    // in the policy is built from it.
                    AddZenteVexPolicies(newPolicyConfig, Path.Combine(webServerExtensionsPath, "WorkflowRoot"));
                    // The patched policy is written back indented. The file is deleted and
                    // recreated instead of being overwritten in place.
                    var stringWriter = new StringWriter();
                    var writer = new XmlTextWriter(stringWriter);
                    writer.Formatting = Formatting.Indented;
                    newPolicyConfig.WriteTo(writer);
                    writer.Close();
                    var configString = stringWriter.ToString();
                    if (File.Exists(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config"))
                    {
                        File.Delete(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config");
                    }
                    using (var sw = new StreamWriter(webServerExtensionsPath + @"\CONFIG\wss_zentevex.config"))
                    {
                        sw.Write(configString);
                        sw.Flush();
                        sw.Close();
                    }
                    stringWriter.Flush();
                    stringWriter.Close();
                    // The trust element is captured before its level is changed, so the stored
                    // text still holds the original level and can be used to put it back.
                    oldTrustNode = GetString(theTrustNode);

                    // The level attribute is removed and added again, so it ends up last among the
                    // element's attributes. Other attributes, such as originUrl, are kept.
                    theTrustNode.Attributes.RemoveNamedItem("level");
                    var levelAttr = theXmlDocument.CreateAttribute("level");
                    levelAttr.Value = "WSS_ZenteVex";
                    theTrustNode.Attributes.Append(levelAttr);
                }

                //Update wss_zentevex.config on subsequent installations
                else if (trustLevel.ToLower().Equals("wss_zentevex"))
                {
                    // On reinstall, the policy file is only searched for a temp-folder URL.
                    // Nothing else in it is changed.
                    string filePath = webServerExtensionsPath + @"\CONFIG\wss_zentevex.config";

                    if (File.Exists(filePath))
                    {
                        StreamReader streamReader = null;
                        string fileText = string.Empty;

                        try
                        {
                            streamReader = File.OpenText(filePath);

                            fileText = streamReader.ReadToEnd();
                        }
                        finally
                        {
                            if (streamReader != null)
                                streamReader.Close();
                        }

                        StreamWriter writeStream = null;
                        try
                        {
                            logger.Info("updating plugin directory and temp directory path in wss_zentevex.config");
                            
                            // CreateText empties the file right away. Its earlier contents are
                            // already held in fileText, which is written back after the
                            // replacement.
                            writeStream = File.CreateText(filePath);
                            string userConfigTempDir = @"C:\Program Files\ZenteVex\temp";
                            string setupPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                            string oldTempDirString = string.Empty;
                            string newTempDirString = string.Empty;
                            
                            if (!string.IsNullOrEmpty(userConfigTempDir))
                            {
                                logger.Info("updating temp directory wss_zentevex.config");
                                oldTempDirString = "Url=\"file://" + userConfigTempDir.Replace('\\', '/') + "/*";
                                newTempDirString = "Url=\"file://" + setupPath.Replace('\\', '/') + "WorkflowRoot/temp/*";
                                logger.Info("Replacing old string : " + oldTempDirString + "with new string :" + newTempDirString);
                                fileText = fileText.Replace(oldTempDirString, newTempDirString);
                            }
                            writeStream.Write(fileText);
                        }
                        finally
                        {
                            if(writeStream != null)
                                writeStream.Close();
                        }
                    }
                }

                // The whole document is serialized again here. This step also runs when the level
                // is "full", so the module change is saved in that case too.
                string xmlString = this.GetString(theXmlDocument);
                // Elements created without a namespace under a namespaced parent are written with
                // an empty xmlns declaration. Removing every " xmlns=\"\"" keeps the saved
                // web.config free of them.
                xmlString = xmlString.Replace(" xmlns=\"\"", "");
                string backup = string.Empty;

                // Before writing, the current web.config is moved to "web.config.new". If the
                // write fails, the partial file is deleted and the backup is moved back before
                // rethrowing. On success the backup is deleted.
                if (File.Exists(webConfigPath))
                {
                    backup = webConfigPath + ".new";
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                    File.Move(webConfigPath, backup);
                }
                try
                {
                    using (var writeStream = File.CreateText(webConfigPath))
                    {
                        writeStream.Write(xmlString);
                        writeStream.Flush();
                        writeStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    File.Delete(webConfigPath);
                    File.Move(backup, webConfigPath);
                    throw;
                }

                if (!string.IsNullOrEmpty(backup) && File.Exists(backup))
                {
                    File.Delete(backup);
                }
            }
            trace_logger.Exiting();
        }

        /// <summary>
        /// Adds zentevex policies
        /// </summary>
        /// <param name="theXmlDocument"></param>
        /// <param name="zenteVexRoot"></param>
        private void AddZenteVexPolicies(XmlDocument theXmlDocument, string zenteVexRoot)
        {
            trace_logger.Entering();
            // Each AddSecurityClass call adds a SecurityClass only if no entry with that Name
            // exists, so running again adds nothing twice. The policy file must contain a
            // SecurityClasses element, or the first call fails on a null node.
            XmlNode theSecurityClassesNode = theXmlDocument.SelectSingleNode("/configuration/mscorlib/security/policy/PolicyLevel/SecurityClasses");

            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "DnsPermission", "System.Net.DnsPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "EnvironmentPermission", "System.Security.Permissions.EnvironmentPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "FileIOPermission", "System.Security.Permissions.FileIOPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "IsolatedStorageFilePermission", "System.Security.Permissions.IsolatedStorageFilePermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "PrintingPermission", "System.Drawing.Printing.PrintingPermission, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "SharePointPermission", "Microsoft.SharePoint.Security.SharePointPermission, Microsoft.SharePoint.Security, Version=12.0.0.0, Culture=neutral, PublicKeyToken=71e9bce111e9429c");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "SmtpPermission", "System.Net.Mail.SmtpPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "SqlClientPermission", "System.Data.SqlClient.SqlClientPermission, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "UIPermission", "System.Security.Permissions.UIPermission, mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            AddSecurityClass(theXmlDocument, theSecurityClassesNode, "WebPermission", "System.Net.WebPermission, System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");

            XmlNode theNamedPermissionSetsNode = theXmlDocument.SelectSingleNode("/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets");
            XmlNode thePermissionSetNode;
            XmlAttribute attr;
            // The ZenteVexCustomTrust permission set is created only once. If it already exists,
            // its contents are left as they are, even if they differ from what is built here.
            var theChildNode = theNamedPermissionSetsNode.SelectSingleNode(@"PermissionSet[@Name='ZenteVexCustomTrust']");
            if (theChildNode == null)
            {
                #region Setting up ZenteVex Custom Trust permision set
                thePermissionSetNode = theXmlDocument.CreateElement("PermissionSet");
                attr = theXmlDocument.CreateAttribute("class");
                attr.Value = "NamedPermissionSet";
                thePermissionSetNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("version");
                attr.Value = "1";
                thePermissionSetNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("Name");
                attr.Value = "ZenteVexCustomTrust";
                thePermissionSetNode.Attributes.Append(attr);

                XmlNode theIPermissionNode;

                theIPermissionNode = theXmlDocument.CreateElement("IPermission");
                attr = theXmlDocument.CreateAttribute("class");
                attr.Value = "SecurityPermission";
                theIPermissionNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("version");
                attr.Value = "1";
                theIPermissionNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("Flags");
                attr.Value = "Execution,UnmanagedCode,ControlPrincipal";
                theIPermissionNode.Attributes.Append(attr);

                thePermissionSetNode.AppendChild(theIPermissionNode);

                theIPermissionNode = theXmlDocument.CreateElement("IPermission");
                attr = theXmlDocument.CreateAttribute("class");
                attr.Value = "EnvironmentPermission";
                theIPermissionNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("version");
                attr.Value = "1";
                theIPermissionNode.Attributes.Append(attr);

                attr = theXmlDocument.CreateAttribute("Unrestricted");
                attr.Value = "true";
                theIPermissionNode.Attributes.Append(attr);

                thePermissionSetNode.AppendChild(theIPermissionNode);

                theNamedPermissionSetsNode.AppendChild(thePermissionSetNode);
                #endregion
            }



            // The ASP.NET hosting level in SPRestricted is raised to Medium. This happens only
            // when the Level attribute is present; a missing attribute is left missing.
            theChildNode = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets/PermissionSet[@class='NamedPermissionSet' and @Name='SPRestricted']/IPermission[@class='AspNetHostingPermission']");
            if (theChildNode != null)
            {
                if (theChildNode.Attributes["Level"] != null && theChildNode.Attributes["Level"].Value != "Medium")
                {
                    theChildNode.Attributes["Level"].Value = "Medium";
                }
            }

            // Every change from here to the code groups modifies the SPRestricted permission set.
            // The policy file must contain it, or the first SelectSingleNode on it fails.
            XmlNode thePermissionSetNode01 = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/NamedPermissionSets/PermissionSet[@class='NamedPermissionSet' and @Name='SPRestricted']");
            XmlNode theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='DnsPermission']");
            XmlNode theIPermissionNode01;
            XmlAttribute attr01;
            // A missing DNS permission is added as unrestricted. An existing one with Unrestricted
            // set to another value is switched to "true". An existing one without that attribute
            // is left unchanged.
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "DnsPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Unrestricted");
                attr01.Value = "true";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }
            else if (theChildNode01.Attributes["Unrestricted"] != null && theChildNode01.Attributes["Unrestricted"].Value != "true")
            {
                theChildNode01.Attributes["Unrestricted"].Value = "true";
            }

            // A new EnvironmentPermission gets the full Read list. An existing one has its Read
            // list split on ';', and any missing TEMP, TMP, OS or COMPUTERNAME entry is appended,
            // matched exactly and case-sensitively. USERNAME is not added in that case. For
            // example, "TEMP;USERNAME" becomes "TEMP;USERNAME;TMP;OS;COMPUTERNAME".
            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='EnvironmentPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "EnvironmentPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Read");
                attr01.Value = "TEMP;TMP;USERNAME;OS;COMPUTERNAME";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }
            else
            {
                string theReadSetting = theChildNode01.Attributes["Read"].Value;

                string[] todoValues = theReadSetting.Split(new char[] { ';' });
                ArrayList val = new ArrayList(todoValues);
                val.Sort();

                bool hasModified = false;

                if (!val.Contains("TEMP"))
                {
                    // A ';' is added only if the list does not already end with one. This avoids
                    // empty entries such as "TEMP;;TMP".
                    if (theReadSetting.Length > 0 && theReadSetting[theReadSetting.Length - 1] != ';')
                    {
                        theReadSetting += ";";
                    }
                    theReadSetting += "TEMP";
                    hasModified = true;
                }

                if (!val.Contains("TMP"))
                {
                    if (theReadSetting.Length > 0 && theReadSetting[theReadSetting.Length - 1] != ';')
                    {
                        theReadSetting += ";";
                    }
                    theReadSetting += "TMP";
                    hasModified = true;
                }

                if (!val.Contains("OS"))
                {
                    if (theReadSetting.Length > 0 && theReadSetting[theReadSetting.Length - 1] != ';')
                    {
                        theReadSetting += ";";
                    }
                    theReadSetting += "OS";
                    hasModified = true;
                }

                if (!val.Contains("COMPUTERNAME"))
                {
                    if (theReadSetting.Length > 0 && theReadSetting[theReadSetting.Length - 1] != ';')
                    {
                        theReadSetting += ";";
                    }
                    theReadSetting += "COMPUTERNAME";
                    hasModified = true;
                }

                if (hasModified)
                    theChildNode01.Attributes["Read"].Value = theReadSetting;
            }

            // The file I/O permission is added only when missing, with $AppDir$ for read, write,
            // append and path discovery. An existing entry is not changed.
            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='FileIOPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "FileIOPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Read");
                attr01.Value = "$AppDir$";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Write");
                attr01.Value = "$AppDir$";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Append");
                attr01.Value = "$AppDir$";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("PathDiscovery");
                attr01.Value = "$AppDir$";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            // Isolated storage permission is added only when no such entry exists. Its values are
            // used as written.
            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='IsolatedStorageFilePermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "IsolatedStorageFilePermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Allowed");
                attr01.Value = "AssemblyIsolationByUser";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("UserQuota");
                attr01.Value = "9223372036854775807";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='PrintingPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "PrintingPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Level");
                attr01.Value = "DefaultPrinting";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            // A new SecurityPermission gets all five flags. For an existing one, each missing flag
            // is appended with ", ", found by substring search. For example, "Execution" becomes
            // "Execution, Assertion, ControlThread, ControlPrincipal, RemotingConfiguration". The
            // Flags attribute must exist on an existing entry.
            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='SecurityPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "SecurityPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Flags");
                attr01.Value = "Assertion, Execution, ControlThread, ControlPrincipal, RemotingConfiguration";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }
            else
            {
                string theFlags = theChildNode01.Attributes["Flags"].Value;

                bool hasModified = false;

                if (theFlags.IndexOf("Assertion") == -1)
                {
                    if (theFlags.Length > 0)
                    {
                        theFlags += ", ";
                    }
                    theFlags += "Assertion";
                    hasModified = true;
                }

                if (theFlags.IndexOf("Execution") == -1)
                {
                    if (theFlags.Length > 0)
                    {
                        theFlags += ", ";
                    }
                    theFlags += "Execution";
                    hasModified = true;
                }

                if (theFlags.IndexOf("ControlThread") == -1)
                {
                    if (theFlags.Length > 0)
                    {
                        theFlags += ", ";
                    }
                    theFlags += "ControlThread";
                    hasModified = true;
                }

                if (theFlags.IndexOf("ControlPrincipal") == -1)
                {
                    if (theFlags.Length > 0)
                    {
                        theFlags += ", ";
                    }
                    theFlags += "ControlPrincipal";
                    hasModified = true;
                }

                if (theFlags.IndexOf("RemotingConfiguration") == -1)
                {
                    if (theFlags.Length > 0)
                    {
                        theFlags += ", ";
                    }
                    theFlags += "RemotingConfiguration";
                    hasModified = true;
                }

                if (hasModified)
                    theChildNode01.Attributes["Flags"].Value = theFlags;
            }

            // The SharePoint object model permission, SMTP connect, unrestricted SQL client and
            // web connect permissions below are each added only when their class is missing.
            // Existing entries are not changed.
            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='SharePointPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "SharePointPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("ObjectModel");
                attr01.Value = "True";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='SmtpPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "SmtpPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Access");
                attr01.Value = "Connect";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='SqlClientPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "SqlClientPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("Unrestricted");
                attr01.Value = "true";
                theIPermissionNode01.Attributes.Append(attr01);

                thePermissionSetNode01.AppendChild(theIPermissionNode01);
            }

            theChildNode01 = thePermissionSetNode01.SelectSingleNode("IPermission[@class='WebPermission']");
            if (theChildNode01 == null)
            {
                theIPermissionNode01 = theXmlDocument.CreateElement("IPermission");
                attr01 = theXmlDocument.CreateAttribute("class");
                attr01.Value = "WebPermission";
                theIPermissionNode01.Attributes.Append(attr01);

                attr01 = theXmlDocument.CreateAttribute("version");
                attr01.Value = "1";
                theIPermissionNode01.Attributes.Append(attr01);

                // The IPermission is attached to the set first, and its ConnectAccess child is
                // attached afterwards. Because the node is a live reference, the child still ends
                // up inside the permission set.
                thePermissionSetNode01.AppendChild(theIPermissionNode01);

                XmlNode theChildNode02 = theXmlDocument.CreateElement("ConnectAccess");

                XmlNode theChildNode03 = theXmlDocument.CreateElement("URI");
                attr01 = theXmlDocument.CreateAttribute("uri");
                attr01.Value = "$OriginHost$";
                theChildNode03.Attributes.Append(attr01);

                theChildNode02.AppendChild(theChildNode03);
                theIPermissionNode01.AppendChild(theChildNode02);
            }

            // All code-group changes need a root CodeGroup element. Without one, the permission
            // sets are still edited, but no code group is added or changed.
            XmlNode theCodeGroupNode = theXmlDocument.SelectSingleNode(@"/configuration/mscorlib/security/policy/PolicyLevel/CodeGroup");
            if (theCodeGroupNode != null)
            {
                // A code group matching the product DLL's URL under the site's bin folder is added
                // once, at the end of the root group, and grants ZenteVexCustomTrust.
                theChildNode01 = theCodeGroupNode.SelectSingleNode(@"CodeGroup[@PermissionSetName='ZenteVexCustomTrust']/IMembershipCondition[@Url='$AppDirUrl$/bin/ZenteVex.dll']");
                if (theChildNode01 == null)
                {
                    XmlNode zenteVexTrustNode = theXmlDocument.CreateElement(@"CodeGroup");

                    XmlAttribute attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "UnionCodeGroup";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("PermissionSetName");
                    attr02.Value = "ZenteVexCustomTrust";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    XmlNode urlMembershipNode = theXmlDocument.CreateElement(@"IMembershipCondition");

                    attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "UrlMembershipCondition";
                    urlMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    urlMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("Url");
                    attr02.Value = "$AppDirUrl$/bin/ZenteVex.dll";
                    urlMembershipNode.Attributes.Append(attr02);

                    zenteVexTrustNode.AppendChild(urlMembershipNode);
                    theCodeGroupNode.AppendChild(zenteVexTrustNode);
                }


                #region Adding temp directory
                string theStringBuilder = Path.Combine(zenteVexRoot, "temp");
                theStringBuilder += @"\*";
                theStringBuilder = "file://" + theStringBuilder;
                theStringBuilder = theStringBuilder.Replace(@"\", @"/");
                theChildNode01 = theCodeGroupNode.SelectSingleNode(@"CodeGroup[@PermissionSetName='FullTrust']/IMembershipCondition[@Url='" + theStringBuilder + "']");
                if (theChildNode01 == null)
                {
                    XmlNode zenteVexTrustNode = theXmlDocument.CreateElement(@"CodeGroup");

                    XmlAttribute attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "UnionCodeGroup";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("PermissionSetName");
                    attr02.Value = "FullTrust";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    XmlNode urlMembershipNode = theXmlDocument.CreateElement(@"IMembershipCondition");

                    attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "UrlMembershipCondition";
                    urlMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    urlMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("Url");
                    attr02.Value = theStringBuilder;
                    urlMembershipNode.Attributes.Append(attr02);

                    zenteVexTrustNode.AppendChild(urlMembershipNode);

                    XmlNode insertAfterNode = theCodeGroupNode.SelectSingleNode(@"CodeGroup/IMembershipCondition[@Url='$AppDirUrl$/_app_bin/*']");
                    if (insertAfterNode != null)
                    {
                        insertAfterNode = insertAfterNode.ParentNode;
                        theCodeGroupNode.InsertAfter(zenteVexTrustNode, insertAfterNode);
                    }
                    else
                    {
                        theCodeGroupNode.InsertAfter(zenteVexTrustNode, theCodeGroupNode.FirstChild);
                    }
                }
                #endregion

                //My Computer Zone
                #region Adding my computer zone
                theChildNode01 = theCodeGroupNode.SelectSingleNode(@"CodeGroup[@PermissionSetName='ZenteVexCustomTrust' and @Name='My_Computer_Zone']");

                // A group giving ZenteVexCustomTrust to code in the MyComputer zone is added once.
                // It is found by permission set name together with Name.
                if (theChildNode01 == null)
                {
                    XmlNode zenteVexTrustNode = theXmlDocument.CreateElement(@"CodeGroup");

                    XmlAttribute attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "UnionCodeGroup";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("PermissionSetName");
                    attr02.Value = "ZenteVexCustomTrust";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("Name");
                    attr02.Value = "My_Computer_Zone";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("Description");
                    attr02.Value = "Code group grants ZenteVex trust to code originating on the local computer";
                    zenteVexTrustNode.Attributes.Append(attr02);

                    XmlNode zoneMembershipNode = theXmlDocument.CreateElement(@"IMembershipCondition");

                    attr02 = theXmlDocument.CreateAttribute("class");
                    attr02.Value = "ZoneMembershipCondition";
                    zoneMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("version");
                    attr02.Value = "1";
                    zoneMembershipNode.Attributes.Append(attr02);

                    attr02 = theXmlDocument.CreateAttribute("Zone");
                    attr02.Value = "MyComputer";
                    zoneMembershipNode.Attributes.Append(attr02);

                    zenteVexTrustNode.AppendChild(zoneMembershipNode);

                    theCodeGroupNode.AppendChild(zenteVexTrustNode);
                }
                #endregion

                theChildNode01 = theCodeGroupNode.SelectSingleNode("CodeGroup/IMembershipCondition[@Url='$AppDirUrl$/*']");
                if (theChildNode01 != null)
                {
                    theChildNode01 = theChildNode01.ParentNode;
                    if (theChildNode01.Attributes["PermissionSetName"].Value != "FullTrust")
                    {
                        theChildNode01.Attributes["PermissionSetName"].Value = "FullTrust";
                    }
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Adding Security class
        /// </summary>
        /// <param name="theXmlDocument"></param>
        /// <param name="theXmlNode"></param>
        /// <param name="theName"></param>
        /// <param name="theDescription"></param>
        private void AddSecurityClass(XmlDocument theXmlDocument, XmlNode theXmlNode, string theName, string theDescription)
        {
            trace_logger.Entering();

            // The lookup is by Name only. An existing entry keeps its own Description, even if it
            // differs from the one passed in.
            XmlNode theChildNode = theXmlNode.SelectSingleNode(@"SecurityClass[@Name='" + theName + "']");
            if (theChildNode == null)
            {
                XmlNode theNode = theXmlDocument.CreateElement("SecurityClass");

                XmlAttribute theAttribute = theXmlDocument.CreateAttribute("Name");
                theAttribute.Value = theName;
                theNode.Attributes.Append(theAttribute);

                theAttribute = theXmlDocument.CreateAttribute("Description");
                theAttribute.Value = theDescription;
                theNode.Attributes.Append(theAttribute);

                theXmlNode.AppendChild(theNode);
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Copies Nlog files from hive to target directory.
        /// </summary>
        /// <param name="pstrTargetDirectory"></param>
        private void CopyNlogFiles(string pstrTargetDirectory)
        {
            trace_logger.Entering();
            // Copies two logging configuration files from "<hive>\WorkflowRoot\NlogFiles" into
            // both the site root and its bin folder, overwriting existing copies. The first failed
            // copy throws and skips the rest. Execute catches that and only logs it.
            string hivePath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
            logger.Info("Target directory is:" + pstrTargetDirectory);
            logger.Info("Hive directory is:" + hivePath);
            string sourceDir=Path.Combine(hivePath,@"WorkflowRoot\NlogFiles");
            
            logger.Info("Adding web.nlog to root.");
            File.Copy(Path.Combine(sourceDir,"web.nlog"),Path.Combine(pstrTargetDirectory,"web.nlog"),true);

            logger.Info("Adding web.nlog to bin of root.");
            File.Copy(Path.Combine(sourceDir, "web.nlog"), Path.Combine(pstrTargetDirectory, @"bin\web.nlog"), true);

            logger.Info("Adding w3wp.exe.nlog to root.");
            File.Copy(Path.Combine(sourceDir, "w3wp.exe.nlog"), Path.Combine(pstrTargetDirectory,"w3wp.exe.nlog"), true);

            logger.Info("Adding w3wp.exe.nlog to bin of root.");
            File.Copy(Path.Combine(sourceDir, "w3wp.exe.nlog"), Path.Combine(pstrTargetDirectory, @"bin\w3wp.exe.nlog"), true);

            trace_logger.Exiting();
        }

        /// <summary>
        /// Fills "&lt;hive&gt;\WorkflowRoot\WebParts\wpcatalog" from Zentevex.cab. If the cab file
        /// is missing, nothing is extracted and no error is raised.
        /// </summary>
        private static void ExtractWebpartFiles(string hivePath)
        {
            trace_logger.Entering();
            string wpcabpath = Path.Combine(hivePath, @"WorkflowRoot\WebParts\Zentevex.cab");
            try
            {
                logger.Debug("Webpart cab path:{0}", wpcabpath);
                if (File.Exists(wpcabpath))
                {
                    logger.Info("Webpart file found.");
                    string wpcatalogpath = Path.Combine(hivePath, @"WorkflowRoot\WebParts\wpcatalog\");
                    logger.Info("About to create parameters.");
                    // The extrac32 arguments mean: /y overwrites without asking, /e extracts every
                    // file, and /l sets the destination folder. Both paths are quoted, so spaces
                    // in the hive path are handled.
                    string args = String.Format(@"/y /e /l  ""{0}"" ""{1}""", wpcatalogpath, wpcabpath);
                    Process proc = new Process
                                       {
                                           StartInfo =
                                               {
                                                   UseShellExecute = false,
                                                   RedirectStandardOutput = true,
                                                   FileName = @"extrac32",
                                                   Arguments = args,
                                                   CreateNoWindow = true
                                               }
                                       };
                    logger.Info("About to start the process.");
                    proc.Start();
                    // Standard output is read to the end before waiting for exit. Otherwise a full
                    // output pipe could leave the process and this job waiting on each other.
                    String output = proc.StandardOutput.ReadToEnd();
                    logger.Info("Wait for process exit:{0}", output);
                    proc.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Error occurred while extracting cab file from:{0}{1}", wpcabpath, ex.Message);
                // Any failure is rethrown as a new exception that carries the cab path and the
                // original as its inner exception. In Execute this ends the work for the current
                // zone and the ones after it.
                throw new Exception(
                    string.Format("Error occurred while extracting cab file from:{0}{1}",
                    wpcabpath, ex.Message), ex);
            }
            trace_logger.Exiting();
        }
    }
}

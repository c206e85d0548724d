/*
 * Sets up and removes a web-application-scoped SharePoint feature. Activation checks its
 * preconditions, turns on a site collection feature in every site collection, registers web.config
 * changes and schedules a one-time timer job. SetSPWebConfigModifications builds the full list of
 * web.config changes. Activation adds that list, and deactivation rebuilds it from the same hive
 * path and removes it. Installation registers five feature definitions across the farm and
 * schedules a job on the default web application. Uninstallation removes those definitions and
 * schedules an uninstall job on every web application, while deactivation and uninstallation run
 * elevated and wait briefly for their jobs.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ZenteVex.SharePoint.SPTimerJob;
using Microsoft.SharePoint.Utilities;
using ZenteVex.SVCore;

using System.IO;
using System.Resources;
using System.Reflection;
namespace ZenteVex.SharePoint.Features
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("25CC164B-FB15-4EE8-B8F8-265F6C42E3B3")]
    public class RaltaFenParentFeatureEventReceiver : SPFeatureReceiver
    {

        /// <summary>
        /// Each logger is named after the declaring type, which reflection finds when the static
        /// fields are set up, so the three loggers share one base name and differ only by the
        /// "Trace." and "Timer." prefixes.
        /// </summary>
        private static SVLogger logger = SVLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// Used to record method entry and exit around each receiver callback.
        /// </summary>
        private static SVLogger trace_logger = SVLogManager.GetLogger("Trace." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        private static SVLogger timer_logger = SVLogManager.GetLogger("Timer." + MethodBase.GetCurrentMethod().DeclaringType.ToString());
        /// <summary>
        /// This path is relative to the versioned hive root. SetSPWebConfigModifications joins it
        /// to that root to form the policyFile path written into the trustLevel entry.
        /// </summary>
        private static string WSS_ZENTEVEX_CONFIG = @"config\wss_zentevex.config";
        
        /// <summary>
        /// Reads localized strings embedded in this assembly under that base name. Activation uses
        /// it for the message shown when the connection string property is missing.
        /// </summary>
        private static ResourceManager rm = new ResourceManager("ZenteVex.ZenteVex", Assembly.GetExecutingAssembly());

        /// <summary>
        /// Filled once per receiver instance by SetSPWebConfigModifications and then reused, and it
        /// stays null until the first call. Activation walks it in order to add entries, and
        /// deactivation walks it backwards to remove them.
        /// </summary>
        private System.Collections.Generic.List<SPWebConfigModification> theWebConfigModifications;

        /// <summary>
        /// Called when the feature is activated on a web application. Any failure below, including
        /// the precondition checks, is logged and rethrown as an SPException. That exception's
        /// message carries the original text and its inner exception is the original, so SharePoint
        /// marks the activation as failed.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            trace_logger.Entering();
            SPWebApplication webApp = null;
            string webServerExtensionPath = string.Empty;
            try
            {
                // The feature's parent is cast to a web application. The cast throws at any other
                // scope, and the outer handler wraps that exception like any other.
                webApp = (SPWebApplication)properties.Feature.Parent;

                Guid webAppId = webApp.Id;

                // The connection string is kept per web application in the farm property bag under
                // "RaltaFenConnectionString_<web app id>". Activation refuses to go on
                // without it.
                string dbPropertyName = "RaltaFenConnectionString" + "_" + webAppId;
                // The Guid is appended in its default hyphenated form, for example
                // RaltaFenConnectionString_0f8fad5b-d9cb-469f-a165-70867728950e. A key that is
                // present but holds null is treated the same as a missing key.
                if (SPFarm.Local.Properties[dbPropertyName] == null)
                {
                    // Before throwing, the feature named by this constant is force-removed from
                    // the web application. The message comes from the resource string, formatted
                    // with the web application's name.
                    webApp.Features.Remove(new Guid(SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID), true);
                    throw new Exception(string.Format(rm.GetString("ExtendWSWorkflowError"), webApp.Name));
                }
                // Central Administration is turned away the same way: the feature is removed
                // first, then an exception is thrown.
                if (webApp.IsAdministrationWebApplication)
                {
                    webApp.Features.Remove(new Guid(SVCoreUtility.WORKFLOWWEBAPPLICATIONFEATUREGUID), true);
                    throw new Exception("Talberen Workflow Feature can not be activated on Sharepoint Central Administration site.");
                }
                // Gives the hive root for compatibility level 15. FeatureDeactivating makes the
                // same call, so the trustLevel entry, whose Name embeds a path built from this
                // root, is rebuilt identically there and can be removed.
                webServerExtensionPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                string wwwRootDirInHive = Path.Combine(webServerExtensionPath, "WorkflowRoot\\wwwRoot");
                SPIisSettings webAppSettings = webApp.GetIisSettingsWithFallback(SPUrlZone.Default);
                string webAppDestination = webAppSettings.Path.FullName;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("hive path: " + webServerExtensionPath);
                    logger.Debug("www root directory in hive: " + wwwRootDirInHive);
                }

                Guid siteCollectionFeatureId = new Guid(SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID);

                bool forceOverwrite = true;
                
                // Activation stops here if the hive lacks the WorkflowRoot\wwwRoot folder. At this
                // point no site collection or web.config has been changed yet.
                if (!Directory.Exists(wwwRootDirInHive))
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("wwwroot not directory found in hive\\WorkflowRoot.");
                    }
                    throw new Exception("There is a problem with the installation.");
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("About to add features to site collection.");
                }
                SPSiteCollection siteCollections = webApp.Sites;
                // Turns on the site collection feature in every site collection of this web
                // application, passing forceOverwrite as the force flag so the add goes through
                // even where the feature is already active. A failure in any site collection ends
                // the loop and fails the whole activation.
                foreach (SPSite siteCollection in siteCollections)
                {
                    siteCollection.Features.Add(siteCollectionFeatureId, forceOverwrite);
                }
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Added features to site collection.");
                }
                logger.Info("about to add web config modification");
                logger.Info("Setting the web.config modifications arraylist.");
                // Builds theWebConfigModifications only on the first call. A later activation
                // handled by the same receiver instance reuses the list built then.
                SetSPWebConfigModifications(webServerExtensionPath);
                // An entry is added only when the collection's equality check finds no matching
                // entry already registered. This keeps repeated activations from stacking
                // duplicate registrations.
                foreach (SPWebConfigModification mod in theWebConfigModifications)
                {
                    if (!webApp.WebConfigModifications.Contains(mod))
                    {
                        webApp.WebConfigModifications.Add(mod);
                    }
                }
                // Update saves the registered changes to the configuration database.
                // ApplyWebConfigModifications on the farm's web service then writes the pending
                // changes into the web.config files. Without the apply call the entries would be
                // stored but not written.
                webApp.Update();
                webApp.Farm.Services.GetValue<SPWebService>().ApplyWebConfigModifications();

                //      creating a OneTimeWorkFlowSchedule timerJob
                try
                {
                    // The job name carries the web application's name in parentheses, for example
                    // the job name followed by "(SharePoint - 80)". Each web application therefore
                    // gets its own separately named job.
                    string jobName = WFTimerJobActivation.JobName + "(" + webApp.Name + ")";
                    logger.Info("About to create timer job. {0}", jobName);
                    WFTimerJobActivation activation = new WFTimerJobActivation(jobName, webApp);
                    // The job runs once, about 10 seconds from now, and Update saves it so the
                    // timer service can find it. Errors here are logged and rethrown, and the
                    // outer handler turns them into the activation failure.
                    activation.Schedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(10));
                    activation.Update();
                }
                catch (Exception e)
                {
                    logger.Error("An error occurred while creating the timer job for activating the web application feature.{0}{1}{2}", e.Message, Environment.NewLine, e.StackTrace);
                    throw;
                }

            }
            catch (Exception ex)
            {
                logger.Error("An error occurred while activating the web application feature.{0}{1}{2}", ex.Message, Environment.NewLine, ex.StackTrace);
                throw new SPException(string.Format("An error occurred while activating the Talberen Workflow Web Application feature. {0}", ex.Message), ex);
            }
            finally
            {
                if (webApp != null)
                {
                    webApp = null;
                }
            }
            // Reached only when activation succeeds. On any exception the trace shows entry
            // without exit.
            trace_logger.Exiting();
        }
       
        /// <summary>
        /// Builds every web.config change this feature owns. Each entry carries the owner
        /// "RaltaFen" and a Name that works as an XPath locating the node in its parent.
        /// With EnsureChildNode, that Name has to match the node that Value creates. If it does not
        /// match, the node is added again on every apply and is never found again for removal.
        /// </summary>
        private void SetSPWebConfigModifications(string webServerExtensionPath)
        {
            // Entry is traced on every call, but exit is traced only on a call that builds the
            // list, because the exit record sits inside the null check.
            trace_logger.Entering();
            // Because of this null check, every path in the list reflects the
            // webServerExtensionPath passed on the first call. The argument of any later call on
            // the same instance is ignored.
            if (theWebConfigModifications == null)
            {
                theWebConfigModifications = new System.Collections.Generic.List<SPWebConfigModification>();
                // For a hive root H the result is H followed by config\wss_zentevex.config. The
                // trustLevel entry below uses this same string in both its Name and its Value.
                string SVTrustPolicySettings = Path.Combine(webServerExtensionPath, WSS_ZENTEVEX_CONFIG);


                string eSignitureWebPartPublicToken = string.Empty;
                string remoteAuthenticateConsolePublicToken = string.Empty;
                string urlTransformerPublicToken = string.Empty;
                SPWebConfigModification sPWebConfigModification = null;

                string owner = "RaltaFen";
                // Every entry uses sequence 0 except the SVTraceLevel key, which uses seq + 1,
                // that is 1, so that it comes after the appSettings section it is placed in.
                uint seq = 0;


                // These three full assembly display names are each used in both the Name XPath and
                // the Value XML of a compilation entry. Using one string for both keeps the
                // located node identical to the node that is written.
                eSignitureWebPartPublicToken = "ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
                remoteAuthenticateConsolePublicToken = "HomeNetWorkFlow, Version=5.0.0.0, Culture=neutral, PublicKeyToken=056dca577d1658e8";
                urlTransformerPublicToken = "SVCore, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68";
              
                #region web.config safe control section

                //SafeControl for ZenteVex version 5.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // The web part namespace is registered as a safe control for assembly versions
                // 5.0, 4.0 and 3.0, so controls from any of the three are allowed. These three web
                // part entries are the only ones that also set SafeAgainstScript.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.WebPart'][@Assembly='" + eSignitureWebPartPublicToken + "'][@TypeName='*'][@Safe='True']";
                // Every SafeControl entry has the SafeControls element of the SharePoint section
                // as its parent and is of type EnsureChildNode, so each adds one SafeControl
                // element under that parent.
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.WebPart\" TypeName=\"*\" Safe=\"True\" SafeAgainstScript=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                //SafeControl for ZenteVex version 4.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // Same entry for version 4.0; the display name is written out in full rather than
                // taken from eSignitureWebPartPublicToken.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.WebPart'][@Assembly='ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.WebPart\" TypeName=\"*\" Safe=\"True\" SafeAgainstScript=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                //SafeControl for ZenteVex version 3.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // Same entry for version 3.0, again with the display name written out.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.WebPart'][@Assembly='ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.WebPart\" TypeName=\"*\" Safe=\"True\" SafeAgainstScript=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);


                //SafeControl for ZenteVexForms version 5.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // The Control namespace gets the same three versions, without SafeAgainstScript.
                // Its Name spells out the 5.0 display name that eSignitureWebPartPublicToken also
                // holds.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Control'][@Assembly='ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Control\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                //SafeControl for ZenteVexForms version 4.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // Control namespace, version 4.0.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Control'][@Assembly='ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Control\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                //SafeControl for ZenteVexForms version 3.0.0.0 web parts
                sPWebConfigModification = new SPWebConfigModification();
                // Control namespace, version 3.0.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Control'][@Assembly='ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Control\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);
                
                //SafeControl for ZenteVex version 5.0.0.0 asp.net pages
                sPWebConfigModification = new SPWebConfigModification();
                // The Page namespace gets the three versions too. Only this 5.0 Name is built from
                // eSignitureWebPartPublicToken; the 4.0 and 3.0 entries spell the name out.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Page'][@Assembly='" + eSignitureWebPartPublicToken + "'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Page\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);


                //SafeControl for ZenteVex version 4.0.0.0 asp.net pages
                sPWebConfigModification = new SPWebConfigModification();
                // Page namespace, version 4.0.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Page'][@Assembly='ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=4.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Page\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                //SafeControl for ZenteVex version 3.0.0.0 asp.net pages
                sPWebConfigModification = new SPWebConfigModification();
                // Page namespace, version 3.0.
                sPWebConfigModification.Name = "SafeControl[@Namespace='ZenteVex.SharePoint.Page'][@Assembly='ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68'][@TypeName='*'][@Safe='True']";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeControls";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<SafeControl Assembly=\"ZenteVex, Version=3.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68\" Namespace=\"ZenteVex.SharePoint.Page\" TypeName=\"*\" Safe=\"True\" />";
                theWebConfigModifications.Add(sPWebConfigModification);
                #endregion

                #region web.config memberships directive
                // EnsureSection creates securityPolicy under system.web when it is absent. It is
                // listed before the trustLevel entry, which needs this element as its parent.
                sPWebConfigModification = new SPWebConfigModification();
                sPWebConfigModification.Name = "securityPolicy";
                sPWebConfigModification.Path = @"/configuration/system.web";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<securityPolicy> </securityPolicy>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // The Name embeds the full policy file path. The trust level entry can therefore
                // only be found again for removal if the list is rebuilt from the same hive root.
                sPWebConfigModification.Name = "trustLevel[@name='WSS_ZenteVex'][@policyFile='" + SVTrustPolicySettings + "']";
                sPWebConfigModification.Path = @"/configuration/system.web/securityPolicy";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<trustLevel name=\"WSS_ZenteVex\" policyFile=\"" + SVTrustPolicySettings + "\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Ensures that a system.webServer section exists at the configuration root, as the
                // parent of the modules section that follows.
                sPWebConfigModification.Name = "system.webServer";
                sPWebConfigModification.Path = @"/configuration";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<system.webServer> </system.webServer>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Ensures a modules section under system.webServer. No entry in this list adds a
                // child element to it.
                sPWebConfigModification.Name = "modules";
                sPWebConfigModification.Path = @"/configuration/system.webServer";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<modules> </modules>";
                theWebConfigModifications.Add(sPWebConfigModification);

                // Ensures system.web/httpModules, the parent of the session module entry that
                // follows.
                sPWebConfigModification = new SPWebConfigModification();
                sPWebConfigModification.Name = "httpModules";
                sPWebConfigModification.Path = @"/configuration/system.web";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<httpModules> </httpModules>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Registers the ASP.NET SessionStateModule under httpModules by name and type. The
                // enableSessionState entry further down works alongside it for pages.
                sPWebConfigModification.Name = "add[@name='Session'][@type='System.Web.SessionState.SessionStateModule']";
                sPWebConfigModification.Path = @"/configuration/system.web/httpModules";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<add name=\"Session\" type=\"System.Web.SessionState.SessionStateModule\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Ensures appSettings at the configuration root so that the SVTraceLevel key has a
                // parent.
                sPWebConfigModification.Name = "appSettings";
                sPWebConfigModification.Path = @"/configuration";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<appSettings> </appSettings>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Adds the SVTraceLevel key with the value 0. This is the one entry with sequence
                // 1.
                sPWebConfigModification.Name = "add[@key='SVTraceLevel']";
                sPWebConfigModification.Path = @"/configuration/appSettings";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq + 1;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<add key=\"SVTraceLevel\" value=\"0\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // EnsureAttribute sets the attribute named by Name on the node selected by Path.
                // Because the Path predicate requires enableSessionState to exist already, only a
                // pages element that already carries it is matched, and the value is set to true.
                sPWebConfigModification.Name = "enableSessionState";
                sPWebConfigModification.Path = @"/configuration/system.web/pages[@enableSessionState]";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                sPWebConfigModification.Value = "true";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Same pattern: a compilation element that already has a debug attribute gets it
                // set to false.
                sPWebConfigModification.Name = "debug";
                sPWebConfigModification.Path = @"/configuration/system.web/compilation[@debug]";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                sPWebConfigModification.Value = "false";
                theWebConfigModifications.Add(sPWebConfigModification);
                
                sPWebConfigModification = new SPWebConfigModification();
                // Ensures compilation/assemblies exists for the three add entries that follow.
                sPWebConfigModification.Name = "assemblies";
                sPWebConfigModification.Path = @"/configuration/system.web/compilation";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureSection;
                sPWebConfigModification.Value = "<assemblies> </assemblies>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Locates the add element by its assembly attribute. This is the same display name
                // the Value writes, so each add is found again on the next apply and on removal.
                sPWebConfigModification.Name = "add[@assembly='" + eSignitureWebPartPublicToken + "']";
                sPWebConfigModification.Path = @"/configuration/system.web/compilation/assemblies";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<add assembly=\"" + eSignitureWebPartPublicToken + "\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Same for the display name held in remoteAuthenticateConsolePublicToken.
                sPWebConfigModification.Name = "add[@assembly='" + remoteAuthenticateConsolePublicToken + "']";
                sPWebConfigModification.Path = @"/configuration/system.web/compilation/assemblies";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<add assembly=\"" + remoteAuthenticateConsolePublicToken + "\" />";
                theWebConfigModifications.Add(sPWebConfigModification);

                
                sPWebConfigModification = new SPWebConfigModification();
                // Same for the display name held in urlTransformerPublicToken.
                sPWebConfigModification.Name = "add[@assembly='" + urlTransformerPublicToken + "']";
                sPWebConfigModification.Path = @"/configuration/system.web/compilation/assemblies";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<add assembly=\"" + urlTransformerPublicToken + "\" />";
                theWebConfigModifications.Add(sPWebConfigModification);


                sPWebConfigModification = new SPWebConfigModification();
                // Sets an existing CallStack attribute on SharePoint/SafeMode to false; the Path
                // only matches a SafeMode element that already has one.
                sPWebConfigModification.Name = "CallStack";
                sPWebConfigModification.Path = @"/configuration/SharePoint/SafeMode[@CallStack]";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                sPWebConfigModification.Value = "false";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Sets an existing mode attribute on system.web/customErrors to On.
                sPWebConfigModification.Name = "mode";
                sPWebConfigModification.Path = @"/configuration/system.web/customErrors[@mode]";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute;
                sPWebConfigModification.Value = "On";
                theWebConfigModifications.Add(sPWebConfigModification);
                #endregion
                #region web.config bindingRedirect directive for eSig web part
                sPWebConfigModification = new SPWebConfigModification();
                // Binding redirects sit under runtime/assemblyBinding, an element in the
                // urn:schemas-microsoft-com:asm.v1 namespace. Plain element names in XPath would
                // not match such namespaced nodes, so Path and Name test local-name() and
                // namespace-uri() instead. Name finds the dependentAssembly whose child element
                // carries the given name, publicKeyToken and culture.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='ZenteVex'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='ZenteVex' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);
                #endregion

                #region web.config bindingRedirect directive for remote authentication console
                sPWebConfigModification = new SPWebConfigModification();
                // Same redirect for the HomeNetWorkFlow identity with its own token. The Name
                // filters on the same three attributes that the Value's assemblyIdentity carries.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='HomeNetWorkFlow'][*/@publicKeyToken='056dca577d1658e8'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='HomeNetWorkFlow' publicKeyToken='056dca577d1658e8' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);
                #endregion

                #region web.config bindingRedirect directive for ZenteVex

                sPWebConfigModification = new SPWebConfigModification();
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='PluginHelper'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='PluginHelper' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for DalsaLin.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='DalsaLin'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='DalsaLin' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SelroBex.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SelroBex'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SelroBex' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SVConfig.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SVConfig'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SVConfig' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SVDev.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SVDev'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SVDev' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SVNameGen.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SVNameGen'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SVNameGen' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SVPortalSupport.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SVPortalSupport'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SVPortalSupport' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for SVProcess.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='SVProcess'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='SVProcess' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                sPWebConfigModification = new SPWebConfigModification();
                // Redirect for WFWebServices, the last entry; deactivation removes entries
                // starting from this one.
                sPWebConfigModification.Name = "*[local-name()='dependentAssembly'][*/@name='WFWebServices'][*/@publicKeyToken='404db1d4cac98e68'][*/@culture='neutral']";
                sPWebConfigModification.Path = @"configuration/runtime/*[local-name()='assemblyBinding' and namespace-uri()='urn:schemas-microsoft-com:asm.v1']";
                sPWebConfigModification.Owner = owner;
                sPWebConfigModification.Sequence = seq;
                sPWebConfigModification.Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode;
                sPWebConfigModification.Value = "<dependentAssembly><assemblyIdentity name='WFWebServices' publicKeyToken='404db1d4cac98e68' culture='neutral' /><bindingRedirect oldVersion='3.0.0.0-4.0.0.0' newVersion='5.0.0.0' /></dependentAssembly>";
                theWebConfigModifications.Add(sPWebConfigModification);

                #endregion

              
                // Exit is logged only on the call that builds the list. A call that reuses the
                // list logs entry without exit.
                trace_logger.Exiting();

            }
        }

        /// <summary>
        /// Called while the feature is being deactivated on a web application. All work runs inside
        /// RunWithElevatedPrivileges, and the delegate assigns webApp. Any exception escaping the
        /// delegate is logged and rethrown as an SPException carrying the original message and
        /// inner exception, which fails the deactivation.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            trace_logger.Entering();
            SPWebApplication webApp = null;
            try
            {
                SPSecurity.CodeToRunElevated deactivate_wsw = delegate()
                {
                    webApp = (SPWebApplication)properties.Feature.Parent;
                    SPIisSettings iisWebApp = webApp.GetIisSettingsWithFallback(SPUrlZone.Default);
                    string iisWebAppDestination = iisWebApp.Path.FullName;

                    SPSiteCollection siteCollections = webApp.Sites;
                    string sf = SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID;
                    Guid siteCollectionFeatureId = new Guid(sf);
                    bool forceOverwrite = true;
                    logger.Info("Uninstalling feature from all the site collections.");
                    if (siteCollections != null)
                    {
                        // The index loop wraps each SPSite from the collection in using, so each
                        // one is disposed. The feature is removed only where it is active, with
                        // forceOverwrite passed as the force flag.
                        for (int index = 0; index < siteCollections.Count; index++)
                        {
                            using (SPSite siteCollection = siteCollections[index])
                            {
                                if (siteCollection.Features[siteCollectionFeatureId] != null)
                                {
                                    logger.Info("About to remove from: " + siteCollection.Url);
                                    siteCollection.Features.Remove(siteCollectionFeatureId, forceOverwrite);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Feature removed from: " + siteCollection.Url);
                                    }
                                }
                            }
                        }
                    }

                    // Rebuilds the list that activation added from the same level-15 hive path, so
                    // each Name, including the trustLevel Name with its embedded path, is the same
                    // as the one registered.
                    string webServerExtensionPath = SPUtility.GetVersionedGenericSetupPath(string.Empty, 15);
                    SetSPWebConfigModifications(webServerExtensionPath);
                    // Removes entries in reverse of the order they were added, so the child
                    // entries go before the sections that hold them. Update then saves the
                    // shortened list and ApplyWebConfigModifications writes the result out.
                    for (int i = theWebConfigModifications.Count - 1; i >= 0; i--)
                    {
                        webApp.WebConfigModifications.Remove(theWebConfigModifications[i]);
                    }
                    webApp.Update();
                    SPWebService service = SPWebService.ContentService;
                    // The web service is reached through the content service's web application
                    // with this Id, and it applies the pending changes.
                    service.WebApplications[webApp.Id].WebService.ApplyWebConfigModifications();
                    #region creating a OneTimeWorkFlowSchedule timerJob
                    try
                    {
                        string jobName = WFTimerJobDeactivation.JobName + "(" + webApp.Name + ")";
                        logger.Info("About to create timer job. {0}", jobName);
                        WFTimerJobDeactivation deactivation = new WFTimerJobDeactivation(jobName, webApp);
                        // Schedules a one-time job about 5 seconds ahead, then polls up to 20
                        // times with 3000 ms sleeps. That is about 60 seconds at most, and polling
                        // stops early once LastRunTime differs from DateTime.MinValue.
                        deactivation.Schedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(5));
                        deactivation.Update();

                        int i;
                        bool b = false;
                        for (i = 1; i <= 20; i++)
                        {
                            if (deactivation.LastRunTime != DateTime.MinValue)
                            {
                                b = true;
                                break;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(3000);
                            }
                        }

                    }
                    catch (Exception e)
                    {
                        // Errors while creating or waiting for the job are logged and not
                        // rethrown. Deactivation still succeeds, since the site features and
                        // web.config entries are already gone by this point.
                        logger.Error("An error occurred while creating the timer job for deactivating the web application feature.{0}{1}{2}", e.Message, Environment.NewLine,e.StackTrace);

                    }
                    #endregion
                    return;
                };

                // The delegate runs under the application pool identity. Any exception it throws
                // reaches the catch below.
                SPSecurity.RunWithElevatedPrivileges(deactivate_wsw);
            }
            catch (Exception ex)
            {
                logger.Error("an error occurred while deactivating the web application feature. {0}{1}{2}", ex.Message, Environment.NewLine,ex.StackTrace);
                throw new SPException("An error occurred while deactivating Workflow web application feature." + ex.Message, ex);
            }
            finally
            {
                if (webApp != null)
                {
                    webApp = null;
                }
            }

            trace_logger.Exiting();
        }

        /// <summary>
        /// Called when the feature is installed in the farm. Five feature definitions are
        /// registered, each twice: once through the overload without a compatibility level and once
        /// for level 14, with forceOverwrite as the force flag. Nothing here catches exceptions, so
        /// a failure ends installation at that step.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            trace_logger.Entering();
            bool forceOverwrite = true;
            string sf = SVCoreUtility.WORKFLOWSITECOLLECTIONFEATUREGUID;
            Guid siteCollectionFeatureId = new Guid(sf);
            logger.Info("Installing site collection feature now.");
            SPFeatureDefinitionCollection siteCollectionDefinitions = SPFarm.Local.FeatureDefinitions;
            // The Feature.xml path is relative to the hive's FEATURES folder. The site collection
            // feature's Guid is the same constant that activation adds and deactivation removes.
            siteCollectionDefinitions.Add("RaltaFen\\Feature.xml", siteCollectionFeatureId, forceOverwrite);
            siteCollectionDefinitions.Add("RaltaFen\\Feature.xml", 14, siteCollectionFeatureId, forceOverwrite);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Site collection feature installed successfully.");
            }
            logger.Info("Installed site collection feature.");
            #region PCFormList

            // The form list feature is registered the same way, under its own Guid constant and
            // folder.
            string pcFormsListFeatureId = SVCoreUtility.PROCESSCONTROLLEDFORMLISTFEATUREGUID;
            Guid sitePCFormsListFeatureId = new Guid(pcFormsListFeatureId);
            logger.Info("Installing PCForm List feature now.");
            SPFeatureDefinitionCollection sitePCFormsListDefinitions = SPFarm.Local.FeatureDefinitions;
            sitePCFormsListDefinitions.Add("ZenteVexProcessControlledFormList\\Feature.xml", sitePCFormsListFeatureId, forceOverwrite);
            sitePCFormsListDefinitions.Add("ZenteVexProcessControlledFormList\\Feature.xml", 14, sitePCFormsListFeatureId, forceOverwrite);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("PCForm List feature installed successfully.");
            }
            logger.Info("Installed PCForm List feature.");
            #endregion

            #region PCLibrary

            // The document library feature, registered the same way.
            string pcDocLibraryFeatureId = SVCoreUtility.PROCESSCONTROLLEDDOCUMENTLIBRARYFEATUREGUID;
            Guid sitePCDocLibraryFeatureId = new Guid(pcDocLibraryFeatureId);
            logger.Info("Installing PCDOC Library feature now.");
            SPFeatureDefinitionCollection sitePCDocLibraryDefinitions = SPFarm.Local.FeatureDefinitions;
            sitePCDocLibraryDefinitions.Add("ZenteVexProcessControlledDocumentLibrary\\Feature.xml", sitePCDocLibraryFeatureId, forceOverwrite);
            sitePCDocLibraryDefinitions.Add("ZenteVexProcessControlledDocumentLibrary\\Feature.xml", 14, sitePCDocLibraryFeatureId, forceOverwrite);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("PCDOC Library feature installed successfully.");
            }
            logger.Info("Installed PCDOC Library feature.");

            #endregion
            #region Process Status List

            // The process status list feature, registered the same way.
            string processStatusListFeatureId = SVCoreUtility.PROCESSSTATUSLISTFEATUREGUID;
            Guid siteProcessStatusListFeatureId = new Guid(processStatusListFeatureId);
            logger.Info("Installing Process Status List feature now.");
            SPFeatureDefinitionCollection siteProcessStatusListDefinitions = SPFarm.Local.FeatureDefinitions;
            siteProcessStatusListDefinitions.Add("ZenteVexProcessStatusList\\Feature.xml", siteProcessStatusListFeatureId, forceOverwrite);
            siteProcessStatusListDefinitions.Add("ZenteVexProcessStatusList\\Feature.xml", 14, siteProcessStatusListFeatureId, forceOverwrite);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("Process Status List feature installed successfully.");
            }
            logger.Info("Installed Process Status List feature.");
            #endregion
            #region Assignment Status List

            // The assignment status list feature, registered the same way.
            string assignmentStatusListFeatureId = SVCoreUtility.ASSIGNMENTSTATUSLISTFEATUREGUID;
            Guid siteAssignmentStatusListFeatureId = new Guid(assignmentStatusListFeatureId);
            logger.Info("Installing Assignment Status List feature now.");
            SPFeatureDefinitionCollection siteAssignmentStatusListDefinitions = SPFarm.Local.FeatureDefinitions;
            siteAssignmentStatusListDefinitions.Add("ZenteVexAssignmentStatusList\\Feature.xml", siteAssignmentStatusListFeatureId, forceOverwrite);
            siteAssignmentStatusListDefinitions.Add("ZenteVexAssignmentStatusList\\Feature.xml", 14, siteAssignmentStatusListFeatureId, forceOverwrite);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("Assignment Status List feature installed successfully.");
            }
            logger.Info("Installed Assignment Status List feature.");
            #endregion
            #region creating a OneTimeWorkFlowSchedule timerJob
            // SVCoreUtility supplies the Guid of the web application it treats as the default. The
            // install job is bound to that web application and scheduled to run once, right away.
            string webAppId = SVCoreUtility.GetDefaultWebAppGuid();
            SPWebApplication defaultWebApplication = SVCoreUtility.GetWebAppByGuid(webAppId);
            WFTimerJobFeatureInstallation  activation = new WFTimerJobFeatureInstallation(WFTimerJobFeatureInstallation.JobName, defaultWebApplication);
            activation.Schedule = new SPOneTimeSchedule(DateTime.Now);
            activation.Update();
            #endregion
            trace_logger.Exiting();
        }

        /// <summary>
        /// Called while the feature is being uninstalled. The elevated delegate removes the five
        /// definitions for both the default level and level 14, then schedules an uninstall job on
        /// every web application. Unlike deactivation, an exception here is only logged, so
        /// uninstallation continues.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            trace_logger.Entering();
            SPWebApplication webApp = null;
            try
            {
                SPSecurity.CodeToRunElevated uwsw = delegate()
                    {
                        #region Remove Site Collection Features

                        bool forceOverwrite = true;
                        logger.Info("Removing site collection feature now.");

                        SPFeatureDefinitionCollection siteCollectionDefinitions = SPFarm.Local.FeatureDefinitions;

                        // Both removals pass forceOverwrite as the force flag, mirroring the two
                        // registrations made in FeatureInstalled.
                        siteCollectionDefinitions.Remove("RaltaFen\\Feature.xml", forceOverwrite); siteCollectionDefinitions.Remove("RaltaFen\\Feature.xml", 14, forceOverwrite);

                        logger.Info("Removed site collection feature.");

                        #region PCFormList
                        logger.Info("Removing PCForm List feature now.");

                        SPFeatureDefinitionCollection sitePCFormListDefinitions = SPFarm.Local.FeatureDefinitions;


                        sitePCFormListDefinitions.Remove("ZenteVexProcessControlledFormList\\Feature.xml", forceOverwrite);
                        sitePCFormListDefinitions.Remove("ZenteVexProcessControlledFormList\\Feature.xml", 14, forceOverwrite);

                        logger.Info("Removed PCForm List feature.");
                        #endregion

                        #region PCLibrary

                        logger.Info("Removing PCDOC Library feature now.");

                        SPFeatureDefinitionCollection sitePCDocLibraryDefinitions = SPFarm.Local.FeatureDefinitions;


                        sitePCDocLibraryDefinitions.Remove("ZenteVexProcessControlledDocumentLibrary\\Feature.xml", forceOverwrite);
                        sitePCDocLibraryDefinitions.Remove("ZenteVexProcessControlledDocumentLibrary\\Feature.xml", 14, forceOverwrite);
                        logger.Info("Removed PCDOC Library feature.");
                        #endregion
                        #region Process Status List

                        logger.Info("Removing Process Status List feature now.");

                        SPFeatureDefinitionCollection siteProcessStatusListDefinitions = SPFarm.Local.FeatureDefinitions;


                        siteProcessStatusListDefinitions.Remove("ZenteVexProcessStatusList\\Feature.xml", forceOverwrite);
                        siteProcessStatusListDefinitions.Remove("ZenteVexProcessStatusList\\Feature.xml", 14, forceOverwrite);
                        logger.Info("Removed Process Status List feature.");
                        #endregion
                        #region Assignment Status List

                        logger.Info("Removing Assignment Status List feature now.");
                        SPFeatureDefinitionCollection siteAssignmentStatusListDefinitions = SPFarm.Local.FeatureDefinitions;

                        siteAssignmentStatusListDefinitions.Remove("ZenteVexAssignmentStatusList\\Feature.xml", forceOverwrite);
                        siteAssignmentStatusListDefinitions.Remove("ZenteVexAssignmentStatusList\\Feature.xml", 14, forceOverwrite);

                        logger.Info("Removed Assignment Status List feature.");
                        #endregion

                        #endregion

                        // Walks the farm's services, keeps only those that are SPWebService
                        // instances, and then takes every web application each one hosts.
                        SPFarm farm = properties.Definition.Farm;
                        SPServiceCollection services = farm.Services;
                        foreach (SPService service in services)
                        {
                            if (service is SPWebService)
                            {
                                SPWebService webService = (SPWebService)service;
                                foreach (SPWebApplication webApplication in webService.WebApplications)
                                {

                                    SPIisSettings webAppSettings = webApplication.GetIisSettingsWithFallback(SPUrlZone.Default);
                                    string webAppDestination = webAppSettings.Path.FullName;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("www root destination in virtual directory: " + webAppDestination);
                                    }
                                    string port = string.Empty;
                                    try
                                    {
                                        // The job name suffix is the last segment of the IIS path.
                                        // For example,
                                        // C:\inetpub\wwwroot\wss\VirtualDirectories\80 gives 80
                                        // and a job named with the suffix -80. With no backslash,
                                        // LastIndexOf returns -1, adding 1 gives 0, and the whole
                                        // path is used.
                                        port = webAppDestination.Substring(webAppDestination.LastIndexOf("\\") + 1);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.Debug("Creating timer job for port: " + port);
                                        }
                                        WFTimerJobFeatureUninstallation uninstallation = new WFTimerJobFeatureUninstallation(WFTimerJobFeatureUninstallation.JobName + "-" + port, webApplication);
                                        // The job is scheduled 5 seconds ahead and polled like the
                                        // deactivation job, up to 20 checks with 3000 ms sleeps.
                                        // This can hold uninstallation for about a minute for each
                                        // web application.
                                        uninstallation.Schedule = new SPOneTimeSchedule(DateTime.Now.AddSeconds(5));
                                        uninstallation.Update();
                                        int i;
                                        bool b = false;
                                        for (i = 1; i <= 20; i++)
                                        {
                                            if (uninstallation.LastRunTime != DateTime.MinValue)
                                            {
                                                b = true;
                                                break;
                                            }
                                            else
                                            {
                                                System.Threading.Thread.Sleep(3000);
                                            }
                                        }


                                    }
                                    catch (Exception e)
                                    {
                                        // A failure for one web application is logged with its job
                                        // name and port, and the loop moves on to the next web
                                        // application.
                                        logger.Error("An error occurred while creating the timer job {0}-{1} for uninstalling the web application feature.{2}{3}{4}",WFTimerJobFeatureUninstallation.JobName,port, e.Message, Environment.NewLine, e.StackTrace);
                                    }
                                }
                            }
                        }
                    };
                SPSecurity.RunWithElevatedPrivileges(uwsw);
                // Exit is traced only when the elevated work finishes without throwing.
                trace_logger.Exiting();


            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so errors in definition removal or job
                // scheduling do not fail the uninstall.
                logger.Error("Error occurred while uninstalling the web application feature", ex);
            }
            finally
            {
                if (webApp != null)
                {
                    webApp = null;
                }
            }
        }

        /// <summary>
        /// Upgrade actions are passed straight to the base implementation; there is no
        /// upgrade-specific work here.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, System.Collections.Generic.IDictionary<string, string> parameters)
        {
            base.FeatureUpgrading(properties, upgradeActionName, parameters);
        }
    }
}

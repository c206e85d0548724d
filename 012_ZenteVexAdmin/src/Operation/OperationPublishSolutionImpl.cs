/*
 * Publishes a solution file by working on a copy inside a fresh temp folder. The constructor
 * requires a non-empty path to an existing file and non-empty domain, user and password, keeping
 * the last three in one NetworkCredential. For a Forms .wssln solution, Execute first sets how
 * name templates are overwritten and requires site-admin rights on each SharePoint Site entry of
 * the active deployment profile. It then optionally republishes scripts through a helper created
 * by reflection and sends the saved copy's bytes to publishSolution. For .wsslnc, a deployer
 * created by reflection receives the parsed solution XML and the same settings.
 */
namespace ZenteVex.Admin.Operation
{
    using System;
    using System.IO;
    using System.Resources;
    using System.Reflection;
    using System.Data;
    using System.Net;
    using System.Xml;
    using System.Collections.Generic;
    using Talberen.Solution;

    public class OperationPublishSolutionImpl : OperationPublishCommon, IOperation
    {
        private string workflowServer;
        private string slnName;
        private string slnPath;
        private string domain;
        private string user;
        private string password;
        private bool forceUpdateNameTemplate;
        private bool republishScripts;
        /// <summary>
        /// The parsed solution XML, loaded and used only on the .wsslnc path, where it is handed to
        /// the deployer.
        /// </summary>
        XmlDocument slnDoc = new XmlDocument();
        /// <summary>
        /// Filled field by field in the constructor and used for the web service calls and the
        /// site-admin check.
        /// </summary>
        System.Net.NetworkCredential slnCreds = new NetworkCredential();

        public OperationPublishSolutionImpl(string theSlnPath, string theDomain, string theUser, string thePassword, bool forceUpdateNameTemp, bool repubScripts)
        {
            // The checks run in order and the first failure throws, so a bad path is reported
            // before anything about domain, user or password.
            if (theSlnPath != null && theSlnPath.Length > 0)
                slnPath = theSlnPath;
            else
                throw new Exception("The solutionpath argument is null or empty");

            if (System.IO.File.Exists(slnPath))
            {
                // The file name without its extension becomes the solution name sent when
                // publishing or deploying.
                slnName = Path.GetFileNameWithoutExtension(slnPath);
            }
            else
            {
                throw new Exception("The Solution does not exist at " + slnPath);
            }

            if (theDomain != null && theDomain.Length > 0)
            {
                domain = theDomain;
                slnCreds.Domain = theDomain;
            }
            else
            {
                throw new Exception("The domain argument is null or empty");
            }

            if (theUser != null && theUser.Length > 0)
            {
                user = theUser;
                slnCreds.UserName = theUser;
            }
            else
            {
                throw new Exception("The user argument is null or empty");
            }

            if (thePassword != null && thePassword.Length > 0)
            {
                password = thePassword;
                slnCreds.Password = thePassword;
            }
            else
            {
                throw new Exception("The password argument is null or empty");
            }            

            forceUpdateNameTemplate = forceUpdateNameTemp;

            republishScripts = repubScripts;
        }

        public void SetWorkflowServer(string wfServer)
        {
            workflowServer = wfServer;
        }

        /// <summary>
        /// Publishes a .wssln Forms solution through the web service, or a .wsslnc solution through
        /// a deployer loaded by reflection; any other extension throws. Errors are printed and rethrown, and the
        /// temp folder is always removed.
        /// </summary>
        public void Execute()
        {

            string tmpFolder = null;
            try
            {
                #region Talberen Composer Solution Execute Portion
                // If the file has gone since construction, Execute does nothing, creates no temp
                // folder and throws nothing.
                if (File.Exists(slnPath))
                {
                    // GetTempPath ends with a separator, so the GUID becomes a new folder name
                    // inside the temp directory.
                    tmpFolder = Path.GetTempPath() + Guid.NewGuid().ToString();
                    string ext = Path.GetExtension(slnPath);

                    if (!Directory.Exists(tmpFolder))
                        Directory.CreateDirectory(tmpFolder);

                    // Extensions are compared exactly, so a file ending in .WSSLN reaches the
                    // error at the end.
                    if (ext == ".wssln")
                    {
                        #region WSSLN Code Path

                        Talberen.Solution.ISolutionModel sm =
                            Talberen.Solution.SolutionFactory.Create(tmpFolder, slnPath);

                        string slnType = sm.SolutionType.ToString();

                        if (slnType == "Forms")
                        {
                            // These values are passed unchanged to both publishSolution calls
                            // below.
                            string mode = "a";
                            bool bHandled = false;
                            bool bInheritPermissions = false;
                            string tmpWsslnPath = Path.GetFileName(slnPath);
                            string tmpWSsnlnFullPath = Path.Combine(tmpFolder, tmpWsslnPath);
                            int intScriptsCount = 0;
                            byte[] slnBytes = null;
                            Object theCentralHelperInstance = null;

                            #region Pass One Code - Checks Central Permission and CentralHelper DLL
                            // Errors in this block are printed and rethrown, so Execute fails
                            // when permission checks or publishing fail.
                            try
                            {
                                List<string> updateScriptErrors = new List<string>();
                                // Every Save below writes to this copy, and the bytes that get
                                // published are read from it.
                                File.Copy(slnPath, tmpWSsnlnFullPath, true);

                                ZenteVex.WFServices.WFServices ws = new ZenteVex.WFServices.WFServices();
                                ws.Credentials = slnCreds;

                                Talberen.Solution.IDeploymentProfile activeProfile =
                                    sm.GetDeploymentProfileById(sm.ActiveDeploymentProfileId);

                                string spSite = null;

                                int nameTemplateCount = sm.GetNameTemplateModel().NameTemplates.Count;

                                // PublishAll applies only when forced and the solution has at
                                // least one name template; otherwise PublishOnlyNew is set. Either
                                // way the model is saved into the copy.
                                if (forceUpdateNameTemplate && nameTemplateCount > 0)
                                {
                                    sm.GetNameTemplateModel().OverwriteBehavior = Talberen.Solution.NameTemplateOverwriteBehavior.PublishAll;
                                    sm.Update();
                                    sm.Save(sm.ActiveDeploymentProfileId, tmpWSsnlnFullPath);
                                }
                                else
                                {
                                    sm.GetNameTemplateModel().OverwriteBehavior = Talberen.Solution.NameTemplateOverwriteBehavior.PublishOnlyNew;
                                    sm.Update();
                                    sm.Save(sm.ActiveDeploymentProfileId, tmpWSsnlnFullPath);
                                }

                                // Every variant whose summary is SharePoint Site and that has an
                                // entry in the active profile must pass the admin check. When
                                // there are several, spSite keeps the last one.
                                foreach (Talberen.Solution.DeploymentVariant dv in sm.GetDeploymentVariants())
                                {
                                    Talberen.Solution.DeploymentProfileEntry dpe = (Talberen.Solution.DeploymentProfileEntry)activeProfile.GetEntry(dv);

                                    if (dpe != null && dv.GetSummary() == @"SharePoint Site")
                                    {
                                        string dpeVal = dpe.GetValue();

                                        // GetProperUrl makes the value end in a slash so the
                                        // service path can be appended directly.
                                        spSite = GetProperUrl(dpeVal);

                                        if (!this.IsSiteAdmin(spSite, slnCreds))
                                        {
                                            throw new Exception("Insufficent SharePoint Permissions - Site Admin Required");
                                        }
                                    }
                                }

                                // The web service address is the chosen site followed by the
                                // service path.
                                ws.Url = spSite + "_vti_bin/WFServices.asmx";

                                intScriptsCount = sm.GetTransactionScriptModel().TransactionScripts.Count +
                                    sm.GetQueryScriptModel().QueryScripts.Count;

                                #region Publishing Scripts
                                // Scripts go through the central helper only when the solution has
                                // transaction or query scripts and republishing was requested.
                                if (intScriptsCount > 0 && republishScripts)
                                {
                                    #region Running Talberen Script Publishing From Central
                                    try
                                    {
                                        string assemblyName = @"SelleTec";
                                        System.Reflection.Assembly thisDLL = Assembly.Load(assemblyName);
                                        string typeName = @"SelleTec.CentralHelper";
                                        System.Type myType = thisDLL.GetType(typeName);

                                        string theCentral = sm.GetDeploymentProfileById(sm.ActiveDeploymentProfileId).GetCentral();

                                        // An empty central value throws before any helper instance
                                        // is created.
                                        if (theCentral.Length > 0)
                                        {
                                            theCentralHelperInstance =
                                                Activator.CreateInstance(myType,
                                                new object[]{
                                                                sm.GetDeploymentProfileById(sm.ActiveDeploymentProfileId).GetCentral(),
                                                                domain+@"\"+user,
                                                                password,
                                                                false }
                                                                );
                                        }
                                        else
                                        {
                                            throw new Exception("Central Site URL is blank");
                                        }

                                        // Helper methods are looked up by name and invoked on the
                                        // instance. Login runs before any scripts are published,
                                        // and EndCentralSession runs after the solution is
                                        // published.
                                        System.Reflection.MethodInfo login = myType.GetMethod("Login");
                                        bool blnLogin = (bool)login.Invoke(theCentralHelperInstance, null);

                                        System.Reflection.MethodInfo publishTheScripts = myType.GetMethod("PublishTalberenScripts");

                                        // The profile's script collection is updated before
                                        // publishing and its script variants after. The model is
                                        // saved into the copy before the errors are checked.
                                        activeProfile.UpdateScriptCollection(sm.GetTransactionScriptModel().TransactionScripts, sm.GetQueryScriptModel().QueryScripts);

                                        updateScriptErrors = (List<string>)publishTheScripts.Invoke(theCentralHelperInstance, new object[]{
                                                                                                                                        sm.GetTransactionScriptModel().TransactionScripts,
                                                                                                                                        sm.GetQueryScriptModel().QueryScripts,
                                                                                                                                        tmpFolder}
                                                                                                                   );

                                        activeProfile.UpdateScriptVariant(sm.GetTransactionScriptModel().TransactionScripts, sm.GetQueryScriptModel().QueryScripts, sm.GetDeploymentVariants());
                                        sm.Save(sm.ActiveDeploymentProfileId, tmpWSsnlnFullPath);

                                        // Any script error stops the operation: the messages are
                                        // joined with CRLF and thrown, so publishSolution is not
                                        // called.
                                        if (updateScriptErrors.Count > 0)
                                        {
                                            string scriptErrors = string.Join("\r\n", updateScriptErrors.ToArray());

                                            throw new Exception("An error occurred while publishing Talberen Scripts: \n" + scriptErrors);
                                        }

                                        slnBytes = GetSolutionBytes(tmpWSsnlnFullPath);

                                        ws.publishSolution(mode, slnName, slnBytes, bHandled, bInheritPermissions, "");
                                        System.Reflection.MethodInfo endCentralSession = myType.GetMethod("EndCentralSession");
                                        endCentralSession.Invoke(theCentralHelperInstance, null);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Each enclosing catch prints and rethrows, so one failure
                                        // here is printed up to three times before it reaches the
                                        // caller.
                                        Console.WriteLine(ex.ToString());
                                        throw;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Without script republishing, the copy saved with the
                                    // name-template setting is published as it is.
                                    slnBytes = this.GetSolutionBytes(tmpWSsnlnFullPath);

                                    ws.publishSolution(mode, slnName, slnBytes, bHandled, bInheritPermissions, "");
                                }
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.ToString());
                                throw;
                            }
                            #endregion
                        }
                        else
                        {
                            throw new Exception("Solution File is not Forms");
                        }
                        #endregion
                    }
                    else if (ext == ".wsslnc")
                    {
                        #region WSSLNC Code Path

                        // The deployer type and its graph data type are loaded by name at run
                        // time.
                        string assemblyName = @"Talberen.ComposerFormPackager";
                        System.Reflection.Assembly thisDLL = Assembly.Load(assemblyName);
                        string typeName = @"Talberen.Composer.SolutionDeployer";
                        System.Type myType = thisDLL.GetType(typeName);
                        string graphTypeName = @"Talberen.Composer.WfGraphData";
                        System.Type graphType = thisDLL.GetType(graphTypeName);

                        // The deployer is constructed with the temp folder as its only argument.
                        Object theCompDepInstance =
                            Activator.CreateInstance(myType, new object[] { tmpFolder });

                        System.Reflection.MethodInfo deploySLN = myType.GetMethod("DeploySolution");

                        slnDoc.XmlResolver = null;
                        slnDoc.Load(slnPath);

                        // The last argument is an empty array of the graph data type. It is built
                        // with Array.CreateInstance so its element type matches the parameter
                        // without a compile-time reference.
                        bool blnBuildSLN = (bool)deploySLN.Invoke(theCompDepInstance, new object[]{
                                                                                            slnName
                                                                                            ,slnDoc
                                                                                            ,domain
                                                                                            ,user
                                                                                            ,password
                                                                                            ,forceUpdateNameTemplate
                                                                                            ,republishScripts
                                                                                            ,Array.CreateInstance(graphType,0)});
                        #endregion
                    }
                    else
                    {
                        throw new Exception("File Extension " + ext + " is not a Talberen Solution");
                    }
                }
                #endregion
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                throw;
            }
            finally
            {
                // Cleanup errors are printed and swallowed, so they do not replace an exception
                // that is already propagating.
                try
                {
                    if (tmpFolder != null)
                        Directory.Delete(tmpFolder, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }
        }

        /// <summary>
        /// Reads the file with one Read call sized to the file's length; a zero-length file throws.
        /// </summary>
        private byte[] GetSolutionBytes(string wsslnPath)
        {
            System.IO.FileInfo fileInfoForm = new System.IO.FileInfo(wsslnPath);
            byte[] slnBytes = new byte[fileInfoForm.Length];

            using (System.IO.FileStream fs = fileInfoForm.OpenRead())
            {
                fs.Read(slnBytes, 0, slnBytes.Length);
            }

            if (slnBytes == null || slnBytes.Length < 1)
                throw new Exception("Solution Bytes was null or empty");

            return slnBytes;
        }

        /// <summary>
        /// Removes every occurrence of default.aspx, matching case, then ensures a trailing slash.
        /// For example, sites/a/default.aspx becomes sites/a/, and sites/a becomes sites/a/.
        /// </summary>
        private string GetProperUrl(string url)
        {
            string sub1 = url.Replace("default.aspx", "");

            if (sub1.EndsWith("/"))
            {
                return sub1;
            }
            else
            {
                return sub1 + "/";
            }
        }

        /// <summary>
        /// Calls getContextSites for the site through that site's own service with the given
        /// credentials. Returns false only when the result is null and true otherwise; a failing
        /// call throws to the caller.
        /// </summary>
        private bool IsSiteAdmin(string spSite, NetworkCredential theCreds)
        {
            ZenteVex.WFServices.WFServices sp2K10Services = new ZenteVex.WFServices.WFServices();
            sp2K10Services.Credentials = theCreds;
            sp2K10Services.Url = spSite + "_vti_bin/WFServices.asmx";

            DataSet dsConSites = sp2K10Services.getContextSites(new string[] { spSite });

            if (dsConSites == null)
            {
                return false;
            }

            return true;
        }
    }
}

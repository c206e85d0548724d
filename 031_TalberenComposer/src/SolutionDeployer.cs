using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Talberen.Solution;

namespace Talberen.Composer
{
    /// <summary>
    /// Deploys a Composer solution (.wsslnc): republishes its SAP scripts through Central when asked,
    /// packages its form into an InfoPath form (.xsn) and publishes the form and its name templates to
    /// the SharePoint site of the deployment profile. svadm's publishsolution loads it by name.
    /// </summary>
    public class SolutionDeployer
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetLogger("Talberen.Composer");

        // The profile variant naming the site, as for Forms solutions.
        private const string SHAREPOINT_SITE = "SharePoint Site";

        private string tmpFolder;

        public SolutionDeployer(string tmpFolder)
        {
            this.tmpFolder = tmpFolder;
        }

        /// <summary>
        /// Always returns true; every failure is thrown.
        /// </summary>
        public bool DeploySolution(string slnName, XmlDocument slnDoc, string domain, string user, string password,
            bool forceUpdateNameTemplate, bool republishScripts, WfGraphData[] graphs)
        {
            log.Debug("ENTER: DeploySolution " + slnName);
            // The profile is JSON text stored in an XML node; without that node, this line throws.
            DeploymentProfile dp = JsonConvert.DeserializeObject<DeploymentProfile>(slnDoc.SelectSingleNode("/SolutionModel/DeploymentProfile").InnerText);
            // Missing dictionaries become empty, so the code below needs no null checks.
            if (dp.DeploymentVariants == null) dp.DeploymentVariants = new Dictionary<string, DeploymentVariant>();
            if (dp.DeploymentScripts == null) dp.DeploymentScripts = new Dictionary<string, DeploymentScript>();

            // Scripts are published before the form is packaged, so a publishing failure stops the
            // deployment before anything reaches SharePoint.
            if (republishScripts && dp.DeploymentScripts.Count > 0)
            {
                PublishScripts(dp, domain, user, password);
            }

            string formDir = Path.Combine(tmpFolder, "form");
            // CreateDirectory is a no-op on an existing folder, so files from an earlier run in
            // the same tmpFolder may remain.
            Directory.CreateDirectory(formDir);
            string xsnFile = Path.Combine(tmpFolder, slnName + ".xsn");
            BFFormXsnPackagerImpl packager = new BFFormXsnPackagerImpl { SolutionName = slnName, ProcessDefinitionName = slnName };
            packager.ProcessForm(slnDoc, formDir, xsnFile, dp);

            string site = null;
            // If several variants carry the label, the last one in the dictionary wins.
            foreach (DeploymentVariant dv in dp.DeploymentVariants.Values)
            {
                if (dv.Label == SHAREPOINT_SITE)
                {
                    site = dv.GetValue();
                }
            }
            // This is checked only after packaging, and after any scripts were already republished
            // to Central.
            if (string.IsNullOrEmpty(site))
            {
                throw new Exception("The deployment profile " + dp.Name + " names no SharePoint Site.");
            }

            ZenteVex.WFServices.WFServices ws = new ZenteVex.WFServices.WFServices();
            ws.Url = WFUtility.ServicesUrl(site);
            // The same account is used for Central and for the web services.
            ws.Credentials = new NetworkCredential(user, password, domain);
            ws.publishForm(site, slnName, File.ReadAllBytes(xsnFile), false, new string[0], new string[0], false);

            XmlNodeList nameTemplates = slnDoc.SelectNodes("/SolutionModel/NameTemplate");
            foreach (XmlNode node in nameTemplates)
            {
                NameTemplate nt = JsonConvert.DeserializeObject<NameTemplate>(node.InnerText);
                // Only templates marked modified are sent, unless forceUpdateNameTemplate is set.
                if (forceUpdateNameTemplate || nt.modified)
                {
                    ws.updateNameTemplate(0, nt.name, nt.template, nt.lastValue);
                }
            }

            log.Debug("EXIT: DeploySolution");
            return true;
        }

        /// <summary>
        /// The scripts are read from the transaction and query folders of the temp folder; a script
        /// ending in .txr is a transaction, any other a query.
        /// </summary>
        private void PublishScripts(DeploymentProfile dp, string domain, string user, string password)
        {
            List<TransactionScript> transactions = new List<TransactionScript>();
            List<QueryScript> queries = new List<QueryScript>();
            foreach (DeploymentScript ds in dp.DeploymentScripts.Values)
            {
                ITalberenScript script;
                // The test ignores case, so "A.TXR" is a transaction too.
                if (ds.ScriptName.ToLower().EndsWith(".txr"))
                {
                    TransactionScript transaction = new TransactionScript(ds.ScriptName, ds.Name, string.Empty, true);
                    transactions.Add(transaction);
                    script = transaction;
                }
                else
                {
                    QueryScript query = new QueryScript(ds.ScriptName, ds.Name, string.Empty, true, SystemUsageLevel.Low, false, 0);
                    queries.Add(query);
                    script = query;
                }
                // Server and client are both parsed from the one sapServer string.
                script.SapServer = Utils.parseSAPServer(ds.sapServer);
                script.SapClient = Utils.parseSAPClient(ds.sapServer);
                script.SystemPostOrDelegate = ds.isSystemPost;
                script.SystemPostUserName = ds.userName;
            }

            CentralWrapper central = new CentralWrapper(HttpContext.Current);
            central.InitAuth(dp.CENTRALsite, user, password, domain);
            central.Login();
            // Errors are collected rather than thrown, so every failing script is reported
            // together.
            List<string> errors = central.PublishTalberenScripts(transactions, queries, tmpFolder);
            central.Logout();
            if (errors.Count > 0)
            {
                // All errors go into one exception, one per line.
                throw new Exception("An error occurred while publishing Talberen Scripts: \n" + string.Join("\r\n", errors.ToArray()));
            }
        }
    }
}

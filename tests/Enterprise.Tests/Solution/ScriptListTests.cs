using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talberen.Solution;
using Xunit;

namespace Enterprise.Tests.Solution
{
    /// <summary>The solution's transaction and query script lists and each deployment profile's SAP settings for them.</summary>
    public class ScriptListTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "scripts-" + Path.GetRandomFileName());

        public ScriptListTests() => Directory.CreateDirectory(root);

        public void Dispose() => Directory.Delete(root, true);

        string TempDir() => Path.Combine(root, Path.GetRandomFileName());

        string Script(string name)
        {
            string file = Path.Combine(root, name);
            // The file holds its extension as a tag ("vendor.txr" holds "<txr/>"), so reading a
            // stored copy shows which file it came from.
            File.WriteAllText(file, "<" + Path.GetExtension(name).Substring(1) + "/>");
            return file;
        }

        ISolutionModel NewSolution() =>
            SolutionFactory.Create(new SolutionVersion(1, 0, 0), TempDir(), new Hashtable { ["PublishUrl"] = "http://127.0.0.1/sites/scripts" });

        static IDeploymentProfile Profile(ISolutionModel model, string name) => model.GetDeploymentProfiles().Single(p => p.GetName() == name);

        [Fact]
        public void ScriptsAddedToASolutionAreSavedWithEachProfilesSapSettings()
        {
            ISolutionModel model = NewSolution();
            model.GetTransactionScriptModel().AddScript(Script("vendor.txr"));
            model.GetQueryScriptModel().AddScript(Script("companies.qsq"));
            model.Update();
            DeploymentProfileScript vendor = Profile(model, "Production").GetScripts().Single(s => s.ScriptName == "vendor.txr");
            // "Production:PRD-100" comes out at the end as server "PRD" and client "100"; the part
            // after the colon is split at the hyphen.
            vendor.SapServerName = "Production:PRD-100";
            vendor.IsSystemPost = true;
            vendor.UserName = "BATCH";
            model.Update();

            // The solution is saved in one fresh folder and reopened into another, so the opened
            // model has only the saved file to go by.
            string file = Path.Combine(TempDir(), "Scripts.wssln");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            model.Save(SolutionConstants.DEFAULT_DEPLOYMENT_PROFILE_GUID, file);
            ISolutionModel opened = SolutionFactory.Create(TempDir(), file);

            List<TransactionScript> transactions = opened.GetTransactionScriptModel().TransactionScripts;
            List<QueryScript> queries = opened.GetQueryScriptModel().QueryScripts;
            // The web service name is the script name without its extension: "vendor.txr" gives
            // "vendor".
            Assert.Equal("vendor", Assert.Single(transactions).WebServiceName);
            Assert.Equal("companies.qsq", Assert.Single(queries).ScriptName);
            Assert.Equal("<txr/>", File.ReadAllText(Path.Combine(opened.GetTransactionScriptModel().TransactionScriptsDirectory, "vendor.txr")));
            // Every profile lists both scripts; the Production profile's settings go onto the scripts it publishes.
            Assert.All(opened.GetDeploymentProfiles(), p => Assert.Equal(new[] { "companies.qsq", "vendor.txr" }, p.GetScripts().Select(s => s.ScriptName).OrderBy(n => n)));
            IDeploymentProfile production = Profile(opened, "Production");
            DeploymentProfileScript companies = production.GetScripts().Single(s => s.ScriptName == "companies.qsq");
            companies.SapServerName = "Non Production:QAS-200";
            companies.UserName = "";
            // UpdateScriptCollection copies the profile's settings onto the script lists passed
            // in, which is what the assertions below read.
            production.UpdateScriptCollection(transactions, queries);
            Assert.Equal(new object[] { "PRD", "100", true, "BATCH" },
                new object[] { transactions[0].SapServer, transactions[0].SapClient, transactions[0].SystemPostOrDelegate, transactions[0].SystemPostUserName });
            // IsSystemPost was never set for companies.qsq, so it stays false.
            Assert.Equal(new object[] { "QAS", "200", false }, new object[] { queries[0].SapServer, queries[0].SapClient, queries[0].SystemPostOrDelegate });
        }

        [Fact]
        public void ScriptAddedAgainUnderItsNameLeavesTheStoredCopy()
        {
            ISolutionModel model = NewSolution();
            TransactionScriptModel transactions = model.GetTransactionScriptModel();
            QueryScriptModel queries = model.GetQueryScriptModel();
            transactions.AddScript(Script("vendor.txr"));
            queries.AddScript(Script("companies.qsq"));
            string other = TempDir();
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "vendor.txr"), "<changed/>");
            File.WriteAllText(Path.Combine(other, "companies.qsq"), "<changed/>");

            // A duplicate name is refused before anything is copied, so the stored copies keep
            // their first contents.
            Assert.Contains("Duplicate Script name", Assert.Throws<Exception>(() => transactions.AddScript(Path.Combine(other, "vendor.txr"))).Message);
            Assert.Contains("Duplicate Script name", Assert.Throws<Exception>(() => queries.AddScript(Path.Combine(other, "companies.qsq"))).Message);
            Assert.Equal("<txr/>", File.ReadAllText(Path.Combine(transactions.TransactionScriptsDirectory, "vendor.txr")));
            Assert.Equal("<qsq/>", File.ReadAllText(Path.Combine(queries.QueryScriptsDirectory, "companies.qsq")));
        }

        [Fact]
        public void ScriptListsKeepTheirFileNameAndProfileRules()
        {
            ISolutionModel model = NewSolution();
            TransactionScriptModel transactions = model.GetTransactionScriptModel();
            // The extension decides the list: a .qsq file is refused by the transaction list, and
            // a .txr file by the query list.
            Assert.Equal("Error: The selected file is not a TRANSACTION Script.", Assert.Throws<Exception>(() => transactions.AddScript(Script("vendor.qsq"))).Message);
            Assert.Throws<Exception>(() => model.GetQueryScriptModel().AddScript(Script("companies.txr")));
            transactions.AddScript(Script("vendor.txr"));
            // Names compare without regard to case, so "VENDOR.TXR" collides with "vendor.txr".
            Assert.Contains("Duplicate Script name", Assert.Throws<Exception>(() => transactions.AddScript(Script("VENDOR.TXR"))).Message);
            model.Update();

            // In enterprise mode each script of the active profile needs a SAP server, and a system post script its user.
            model.ActiveDeploymentProfileId = Profile(model, "Staging").Id;
            Profile(model, "Staging").GetScripts().Single().IsSystemPost = true;
            // With the flag false, missing SAP settings are not errors; with it true they are.
            Assert.True(model.Validate(out List<string> errors, false));
            Assert.False(model.Validate(out errors, true));
            Assert.Contains("Deployment Profile : Staging, Missing Parameter : vendor.txr - SAP Server.", errors);
            Assert.Contains("Deployment Profile : Staging, Missing Parameter : vendor.txr - System post User Name.", errors);

            // A deleted script leaves the folder and, at the next update, every profile.
            Assert.True(transactions.Delete("vendor.txr"));
            model.Update();
            Assert.False(File.Exists(Path.Combine(transactions.TransactionScriptsDirectory, "vendor.txr")));
            Assert.All(model.GetDeploymentProfiles(), p => Assert.Empty(p.GetScripts()));
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using System.Web;
using Microsoft.SharePoint;
using Xunit;
using Enterprise.Tests.Core008;

namespace Enterprise.Tests.Engine
{
    /// <summary>
    /// A workflow action step as the engine runs it: DalsaLin is loaded by the name the engine asks for, its
    /// WFPluginFactory finds the plug-in class by name in plugindesc.xml of the configured plug-in directory,
    /// and the plug-in works on the SharePoint farm.
    /// </summary>
    [Collection("SharePoint farm")]
    public class PluginDispatchTests : IDisposable
    {
        const string Site = "http://localhost/sites/engine";
        const string ListId = "5a1e0000-0000-4000-8000-000000000001";
        readonly ZenteVexConfiguration configuration;

        public PluginDispatchTests()
        {
            // The product's configuration file, named in the registry as the installer does.
            configuration = new ZenteVexConfiguration("<add key='PluginDirectory' value='" + AppDomain.CurrentDomain.BaseDirectory + "' />"
                + "<add key='UseSharePointToken' value='false' />");
            configuration.Farm(
                "<Farm><WebApplication Name='SharePoint - 80' Url='http://localhost'>"
                + "<Site Url='" + Site + "'><Web Name='' Title='Engine'>"
                + "<User Id='1' LoginName='DEMO\\admin' Name='Admin' Email='admin@localhost' IsSiteAdmin='true' />"
                + "<List Title='Orders' Url='Lists/Orders' Template='100' Id='" + ListId + "'>"
                + "<Field Name='Status' DisplayName='Status' Type='Text' /><Field Name='Approved' DisplayName='Approved' Type='Text' />"
                + "<Item Id='1'><Value Name='Title'>First</Value><Value Name='Status'>Open</Value></Item>"
                + "<Item Id='2'><Value Name='Title'>Second</Value><Value Name='Status'>Closed</Value></Item>"
                + "</List></Web></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        /// <summary>
        /// What WFAssignment hands the factory for an action step, in the request of the web the
        /// workflow item lives in (a task completed in the browser).
        /// </summary>
        static bool RaiseEvent(string pluginName, string arguments)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", Site + "/Lists/Orders/AllItems.aspx", ""), new HttpResponse(TextWriter.Null));
            Assembly plugins = Assembly.Load("DalsaLin, Version=5.0.0.0, Culture=neutral, PublicKeyToken=404db1d4cac98e68");
            Type factoryType = plugins.GetType("ZenteVex.Plugin.WFPluginFactory");
            object factory = Activator.CreateInstance(factoryType, false);
            object[] definition = { "/sites/engine", Guid.Empty.ToString(), "Orders", ListId + ";1", "http://localhost" };
            object[] step = { 7L, 8L, arguments, null, null, 3 };
            try
            {
                return (bool)factoryType.GetMethod("EventRaised").Invoke(factory,
                    new object[] { "DalsaLin", "", pluginName, definition, step, null });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void ActionStepSetsTheColumnOnTheItemsItsQuerySelects()
        {
            Assert.True(RaiseEvent("SetSharePointColumn", "site=" + Site + ",list=Orders,query=[Status] == 'Open',column=Approved,value=Yes"));

            using (SPSite site = new SPSite(Site))
            using (SPWeb web = site.OpenWeb())
            {
                SPList list = web.Lists["Orders"];
                Assert.Equal("Yes", list.GetItemById(1)["Approved"]);
                Assert.Null(list.GetItemById(2)["Approved"]);
            }
        }

        [Fact]
        public void UnregisteredPluginIsRefused()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => RaiseEvent("NoSuchPlugin", "x=y"));
            Assert.Equal("[Plugin.Factory.WFPluginFactory] Unable to locate the [NoSuchPlugin] plugin", e.Message);
        }
    }
}

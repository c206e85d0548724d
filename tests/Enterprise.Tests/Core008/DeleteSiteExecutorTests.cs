using System;
using System.Linq;
using Microsoft.SharePoint;
using Xunit;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// The delete-site job as the service runs it: the web at its URL goes with the webs below it,
    /// its sibling stays; with no calling process named it needs no workflow database.
    /// </summary>
    [Collection("SharePoint farm")]
    public class DeleteSiteExecutorTests : IDisposable
    {
        const string Site = "http://localhost/sites/projects";
        readonly ZenteVexConfiguration configuration;

        public DeleteSiteExecutorTests()
        {
            configuration = new ZenteVexConfiguration(
                "<add key='SharePointImpersonationUsername' value='admin' /><add key='SharePointImpersonationPassword' value='pw' />");
            configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                "<Site Url='" + Site + "'><Web Name='' Title='Projects'>"
                + "<Web Name='alpha' Title='Alpha'><Web Name='design' Title='Design' /></Web>"
                + "<Web Name='beta' Title='Beta' />"
                + "</Web></Site>");
        }

        public void Dispose()
        {
            configuration.Dispose();
        }

        [Fact]
        public void TheWebAndTheWebsBelowItAreDeleted()
        {
            DeleteSharePointSiteExecutor executor = new DeleteSharePointSiteExecutor();
            executor.Url = Site + "/alpha";

            ServiceExecutorReturn result = executor.Execute(new ServiceExecutorConfig(1, null, null, null, new SVConfigurationContext(Site)));

            Assert.Equal(ServiceExecutorReturnResult.OK, result.Type);
            using (SPSite site = new SPSite(Site))
            {
                Assert.Equal(new[] { "Beta", "Projects" }, site.AllWebs.Cast<SPWeb>().Select(w => w.Title).OrderBy(t => t).ToArray());
            }
        }
    }
}

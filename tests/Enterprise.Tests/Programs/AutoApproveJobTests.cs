using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using Xunit;
using Enterprise.Tests.Core008;
using ZenteVex.Service;
using ZenteVex.SVCore;

namespace Enterprise.Tests.Programs
{
    /// <summary>
    /// The "autoapprove" job that the engine queues, run as svservice runs a job row: the executor is
    /// loaded by the row's assembly and class names and read from the row's XML; it looks the
    /// assignment up in the workflow database (nothing listens there) and reports the error.
    /// </summary>
    [Collection("SharePoint farm")]
    public class AutoApproveJobTests
    {
        [Fact]
        public void TheQueuedJobLoadsByNameAndReachesTheWorkflowDatabase()
        {
            const string Site = "http://localhost/sites/approvals";
            using (ZenteVexConfiguration configuration = new ZenteVexConfiguration(ZenteVexConfiguration.UnreachableDatabase))
            {
                configuration.Farm("5a1e0000-0000-4000-8000-0000000000c1",
                    "<Site Url='" + Site + "'><Web Name='' Title='Approvals' /></Site>");

                string xml = "<?xml version='1.0' encoding='utf-16'?><AutoApproveExecutor xmlns:xsd='http://www.w3.org/2001/XMLSchema' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>"
                    + "<AssignmentId>7</AssignmentId><ProcessId>3</ProcessId><Type>1</Type><DefaultPeriod>2</DefaultPeriod><HostName>" + Site + "</HostName>"
                    + "<ReferenceUrl /><ItemUrl /><AssignmentCompletionUrl /><SiteGuid /><WebGuid /><HostName>" + Site + "</HostName></AutoApproveExecutor>";
                Type type = Assembly.Load(SVCoreUtility.ZenteVexAssemblyName).GetType("ZenteVex.Service.AutoApproveExecutor");
                IServiceExecutor executor = (IServiceExecutor)new XmlSerializer(type).Deserialize(new StringReader(xml));

                ServiceExecutorReturn result = executor.Execute(new ServiceExecutorConfig(1, xml, new Hashtable(),
                    GlobalConfigurationFactory.GetInstance().GetGlobalConfiguration(), new SVConfigurationContext(Site)));
                Assert.Equal(ServiceExecutorReturnResult.Error, result.Type);
                Assert.Contains("SqlException", result.Error);
            }
        }
    }
}

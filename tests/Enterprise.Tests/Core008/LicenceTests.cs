using Xunit;
using ZenteVex.Core;
using ZenteVex.WorkFlow;

namespace Enterprise.Tests.Core008
{
    /// <summary>
    /// No licence key is issued for this installation: the licence hook that StructureMap.config
    /// configures refuses, and the notice the trees and web parts show is the expired-licence text.
    /// </summary>
    [Collection("SharePoint farm")]
    public class LicenceTests
    {
        [Fact]
        public void ConfiguredLicenceHookRefusesWithoutAKey()
        {
            using (new ZenteVexConfiguration("<add key='LicenseKey' value='' />"))
            {
                ILicenseHook hook = (ILicenseHook)InstanceFactory.GetInstance().GetClassInstance(typeof(ILicenseHook));
                Assert.False(hook.CheckLicense(System.Guid.NewGuid(), System.Guid.NewGuid(), System.Guid.NewGuid(), 1, "Approval"));
                Assert.False(SVLicenseManager.GetInstance().IsValid());
                Assert.Equal(new System.Resources.ResourceManager("ZenteVex.ZenteVex", typeof(InstanceFactory).Assembly).GetString("Common.ExpiredLicense"),
                    SVLicenseManager.GetInstance().Results.Message);
            }
        }
    }
}

using System;
using Enterprise.Tests.Central;
using SelleTec;
using Xunit;

namespace Enterprise.Tests.TalberenTests
{
    /// <summary>The workflow designer's Central session (CentralHelper) on the Central site stand-in, whose licence service grants no seat.</summary>
    public class SelleTecSessionTests : IClassFixture<CentralSite>
    {
        readonly CentralSite site;

        public SelleTecSessionTests(CentralSite site)
        {
            this.site = site;
        }

        [Fact]
        public void DesignerIsNotSignedInWithoutALicenceSeat()
        {
            // The trailing space is trimmed from the site address and a single slash kept.
            var central = new CentralHelper(site.Url + "/ ", "CENTRAL\\ann", "secret", false);
            Assert.Equal(site.Url + "/", central.SiteUrl);

            Assert.False(central.Login());
            Assert.False(central.IsLoggedIn);
            // Before a successful login, reading the library throws a plain Exception carrying
            // this message.
            Assert.Equal("User is not logged in to CENTRAL.", Assert.Throws<Exception>(() => central.WorkFlowDocLib).Message);
            central.EndCentralSession();
        }
    }
}

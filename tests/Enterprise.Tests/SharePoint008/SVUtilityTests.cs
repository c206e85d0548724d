using System;
using Xunit;
using ZenteVex.SharePoint.Impl;

namespace Enterprise.Tests.SharePoint008
{
    public class SVUtilityTests
    {
        /// <summary>
        /// The authority (host and port) that the hostname rules compare: taken from an http(s)
        /// URL, or the text itself without trailing slashes; an empty text is refused.
        /// </summary>
        [Fact]
        public void AuthorityOfAUrlOrAHostAndNoneOfNothing()
        {
            Assert.Equal("portal:8080", SVUtility.GetAuthority("http://portal:8080/sites/forms/"));
            Assert.Equal("portal", SVUtility.GetAuthority("portal//"));
            Assert.Throws<ArgumentException>(() => SVUtility.GetAuthority(""));
        }
    }
}

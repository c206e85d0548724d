using System;
using Xunit;
using ZenteVex.PluginHelper;

namespace Enterprise.Tests.Engine
{
    /// <summary>The plug-in argument string: "name=value" items split at unquoted commas.</summary>
    public class WFParmsTests
    {
        [Fact]
        public void ArgumentsAreSplitAtUnquotedCommas()
        {
            WFParms parms = new WFParms();
            // The quotes keep the query's commas inside one value. The second site= leaves the
            // first value in place. A bare name has no value.
            parms.parse("site=http://localhost/sites/a, \"query=[Status] = 'Open', [Amount] > 5\", flag, site=second", false);

            Assert.Equal("http://localhost/sites/a", parms.getParm("site"));
            Assert.Equal("[Status] = 'Open', [Amount] > 5", parms.getParm("query"));
            Assert.Null(parms.getParm("flag"));
        }

        [Fact]
        public void NameWithoutValueIsRefusedWhenValuesAreRequired()
        {
            WFParms parms = new WFParms();

            // When values are required, a bare name throws, and the message carries the whole
            // argument string.
            Exception e = Assert.ThrowsAny<Exception>(() => parms.parse("site=x,flag", true));
            Assert.Contains("site=x,flag", e.Message);
        }
    }
}

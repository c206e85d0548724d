using System;
using System.Collections;
using Xunit;
using ZenteVex.SharePoint.Impl;
using ZenteVex.SVCore;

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

        /// <summary>
        /// The print form finds the end of the body of a page saved with upper-case tags by a case-insensitive search.
        /// </summary>
        [Fact]
        public void CaseInsensitiveFindMatchesTextInOtherLetterCase()
        {
            StringManipulator page = new StringManipulator("<HTML><HEAD></HEAD><BODY>Form</BODY></HTML>");
            Assert.Equal(29, page.Find("</body>", StringManipulator.FindType.CaseInsensitive, StringManipulator.PositionType.PositionAtStart).Position);
        }

        /// <summary>
        /// A repeating section without fields of its own is built from the first mapped field below it, however deep,
        /// whatever fields follow it in the list.
        /// </summary>
        [Fact]
        public void FirstFieldOfALoopIsFoundDeepBelowIt()
        {
            ArrayList fields = new ArrayList { "Order.Lines.Item.Detail.Sku", "Order.Name" };
            Assert.Equal("Order.Lines.Item.Detail.Sku", SVCoreUtility.GetFirstField(fields, "Lines"));
        }
    }
}

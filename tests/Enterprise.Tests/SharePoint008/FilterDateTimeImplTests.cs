using System;
using System.Globalization;
using System.Threading;
using Xunit;
using ZenteVex.SharePoint.Impl;

namespace Enterprise.Tests.SharePoint008
{
    /// <summary>The SQL that a date filter of the admin views adds to the workflow database's query.</summary>
    public class FilterDateTimeImplTests
    {
        [Fact]
        public void ADayIsComparedAsTheGregorianDateInAnyCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // th-TH defaults to the Thai Buddhist calendar, where 2010 formats as 2553. A date
            // written in the current culture would fail this test.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                // Style 120 renders yyyy-mm-dd hh:mi:ss, and varchar(10) keeps only the date part.
                Assert.Equal("(convert(varchar(10),Started, 120) = '2010-03-05')",
                    new FilterDateTimeImpl("Started", new DateTime(2010, 3, 5)).ReturnSqlExpression());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}

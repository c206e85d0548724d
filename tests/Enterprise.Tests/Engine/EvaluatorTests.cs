using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using Xunit;
using ZenteVex.WorkFlow.Eval;

namespace Enterprise.Tests.Engine
{
    /// <summary>The workflow expression language: values, conditions and the CAML the plug-ins query lists with.</summary>
    public class EvaluatorTests
    {
        [Fact]
        public void ValuesAndConditions()
        {
            Evaluator evaluator = new Evaluator(null);

            // tonumber('12.5') is 12.5, plus 0 stays 12.5, and times 2 gives 25; the result comes
            // back as a double.
            Assert.Equal(25.0, evaluator.EvaluateExp("(tonumber('12.5') + 0) * 2"));
            Assert.Equal("Order A", evaluator.EvaluateExp("'Order ' + 'A'"));
            Assert.True(evaluator.EvaluateLogicalExp("tonumber('250') > 100 && 'EU' == 'EU'"));
            Assert.False(evaluator.EvaluateLogicalExp("tonumber('250') > 100 && 'EU' == 'US'"));
            // A blank logical expression counts as true.
            Assert.True(evaluator.EvaluateLogicalExp("  "));
        }

        [Fact]
        public void WrongTypesAreRefused()
        {
            Evaluator evaluator = new Evaluator(null);
            // LogErrors is turned off only in the tests that expect failures.
            evaluator.LogErrors = false;

            Assert.Equal("Logical expressions are only supported on Boolean expressions.",
                Assert.ThrowsAny<Exception>(() => evaluator.EvaluateLogicalExp("'text'")).Message);
            // A string plus a number is refused, not joined into "a1".
            Assert.Equal("Unexpected datatype results. String expressions are assumed.",
                Assert.ThrowsAny<Exception>(() => evaluator.EvaluateExp("'a' + 1")).Message);
        }

        static Hashtable Fields()
        {
            Hashtable fields = new Hashtable();
            // The key is the name written in brackets; the second argument is the column name put
            // into FieldRef, so [Amount] becomes Amount_x0020_Total. The float type gives Value
            // Type='Float'.
            fields["Status"] = new EvalSPField(typeof(string), "Status");
            fields["Amount"] = new EvalSPField(typeof(float), "Amount_x0020_Total");
            fields["Title"] = new EvalSPField(typeof(string), "Title");
            return fields;
        }

        [Fact]
        public void FilterBecomesCaml()
        {
            Evaluator evaluator = new Evaluator(null);

            Assert.Equal(
                "<Where><And><Eq><FieldRef Name='Status' /><Value Type='Text'>Open</Value></Eq>"
                + "<Gt><FieldRef Name='Amount_x0020_Total' /><Value Type='Float'>5</Value></Gt></And></Where>"
                + "<OrderBy><FieldRef Name='Title' Ascending='False'/></OrderBy>",
                evaluator.GenerateCAML("[Status] == 'Open' && [Amount] > 5 order by [Title] desc", Fields()));
            // A comparison with '' becomes IsNull rather than an Eq with an empty Value.
            Assert.Equal("<Where><IsNull><FieldRef Name='Status' /></IsNull></Where>",
                evaluator.GenerateCAML("[Status] == ''", Fields()));
        }

        [Fact]
        public void FilterTextAndSortFieldAreKeptWhole()
        {
            Evaluator evaluator = new Evaluator(null);

            // "order" inside the text, "desc" inside the sort field and "&" in the value stay as written.
            Assert.Equal(
                "<Where><Eq><FieldRef Name='Status' /><Value Type='Text'>Border &amp; Co</Value></Eq></Where>"
                + "<OrderBy><FieldRef Name='Description' Ascending='False'/></OrderBy>",
                evaluator.GenerateCAML("[Status] == 'Border & Co' order by [Description] desc", Fields()));
            // An empty literal yields no parameters.
            Assert.Empty(evaluator.GetParameters("[Status] == ''"));
        }

        [Fact]
        public void NumbersReadTheSameInEveryCulture()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // In de-DE the dot is a group separator, so a culture-bound parse would read "1.5" as
            // 15 and give 30 instead of 3. The culture is restored in finally so later tests on
            // this thread keep their own.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(3.0, new Evaluator(null).EvaluateExp("1.5 * 2"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void CamlOnUnknownColumnIsRefused()
        {
            Evaluator evaluator = new Evaluator(null);
            evaluator.LogErrors = false;

            // Colour has no entry in Fields().
            Assert.Equal("Field value could not be determined.",
                Assert.ThrowsAny<Exception>(() => evaluator.GenerateCAML("[Colour] == 'red'", Fields())).Message);
        }
    }
}

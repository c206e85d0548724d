using System;
using System.IO;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Xunit;

namespace Enterprise.Tests.Athena
{
    public class QueryFileSignatureTests : IDisposable
    {
        readonly AthenaQueryTests host = new AthenaQueryTests();
        /// <summary>
        /// Outside the set-up's folder, so it is deleted on its own.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), "signed-" + Path.GetRandomFileName() + ".xml");

        public void Dispose()
        {
            host.Dispose();
            File.Delete(file);
        }

        [Fact]
        public void QueryFileOpensOnlyWhileItsSignatureMatches()
        {
            host.NewQuery("DE", ResultWriterType.XML, Path.Combine(Path.GetTempPath(), "out.xml")).Save(file);
            // A file saved but never signed is refused.
            Assert.Throws<AthenaQueryException>(() => new AthenaQuery(AppEdition.querySHUTTLE).Open(file));

            Assert.True(Signatures.SigningXML(file));
            Assert.True(new AthenaQuery(AppEdition.querySHUTTLE).Open(file));

            // The query's text changed after signing.
            File.WriteAllText(file, File.ReadAllText(file).Replace("KNA1~NAME1", "KNA1~STCD1"));
            // Any change after signing makes Open refuse the file, and the message names the file.
            AthenaQueryException refused = Assert.Throws<AthenaQueryException>(() => new AthenaQuery(AppEdition.querySHUTTLE).Open(file));
            Assert.Contains(file, refused.Message);
        }
    }
}

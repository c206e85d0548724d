using System;
using System.IO;
using System.Linq;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.WSQueryFieldList;
using Xunit;

namespace Enterprise.Tests.Athena
{
    /// <summary>A published query run by the server edition with the caller's values for its run-time criteria.</summary>
    public class ServerRunTests : IDisposable
    {
        /// <summary>
        /// Gives each test the query tests' set-up, removed in Dispose.
        /// </summary>
        readonly AthenaQueryTests host = new AthenaQueryTests();

        public void Dispose() => host.Dispose();

        /// <summary>The query on KNA1 asking for the country at run time, as the server opens it.</summary>
        AthenaQuery Published()
        {
            // The file only carries the saved bytes. The server edition opens the bytes and the
            // file is deleted at once.
            string file = Path.GetTempFileName();
            AthenaQuery designed = host.NewQuery("DE", ResultWriterType.XML, "result.xml");
            FieldDetail land = designed.MobjFieldList.ListOfFields.Single(f => f.FieldName == "LAND1");
            // Made a required run-time criterion, so the design value DE is replaced by the
            // caller's.
            land.FieldSelectionType = SelectionType.RunTime;
            land.Required = true;
            land.FieldLookUpType = LookupType.List;
            designed.Save(file);
            var server = new AthenaQuery(AppEdition.querySHUTTLEWebService);
            server.Open(File.ReadAllBytes(file));
            File.Delete(file);
            return server;
        }

        [Fact]
        public void ServerRunTakesTheCallersCriteriaAndAnswersWithXml()
        {
            AthenaQuery server = Published();
            var inputs = server.ServerRunner.GetInputFieldsList();
            // Only run-time criteria are inputs, so LAND1 is the single one.
            Assert.Equal("LAND1", Assert.Single(inputs).FieldDescription);
            // FR replaces DE, so only the French customer is answered.
            inputs[0].WSFieldCondition[0].Values = new[] { "FR" };
            server.ServerRunner.SyncWSInputListWithFieldList(inputs);

            Assert.True(server.Run(AthenaQueryTests.Connector()));
            string answer = server.ServerRunner.QueryDataAsXML.ToString();
            Assert.Contains("Lyon Textiles", answer);
            Assert.DoesNotContain("Becker Berlin", answer);
        }

        [Fact]
        public void RequiredCriteriaWithoutAValueAreRefused()
        {
            AthenaQuery server = Published();
            var inputs = server.ServerRunner.GetInputFieldsList();
            // A required criterion is refused both with no value and with an empty string. The
            // message names the field.
            Assert.Contains("LAND1", Assert.ThrowsAny<Exception>(() => server.ServerRunner.SyncWSInputListWithFieldList(inputs)).Message);
            inputs[0].WSFieldCondition[0].Values = new[] { "" };
            Assert.Contains("LAND1", Assert.ThrowsAny<Exception>(() => server.ServerRunner.SyncWSInputListWithFieldList(inputs)).Message);
        }
    }
}

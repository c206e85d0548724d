/*
 * Drives the query engine along its host's path. The constructor writes the KNA1 and VBAK rows as
 * an XML data set with schema, points SAP_SYSTEM at that file and writes an authorization list
 * with no rows; Dispose clears the variable and deletes the folder. NewQuery builds a single-table
 * query for one country's customers. The tests save and reopen that query, run it through
 * Connector() into XML, text or spreadsheet writers, or widen it into a join, then read the
 * written result back. xUnit makes a new instance for each test, so each test gets its own
 * temporary folder and files.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using Talberen.Athena.AthenaEngine;
using Talberen.Athena.AthenaEngine.AthenaDataTypes;
using Talberen.Athena.AthenaEngine.DigitalSignature;
using Talberen.Athena.AthenaEngine.QBVisualInfo;
using Talberen.Athena.AthenaEngine.QueryFieldList;
using Talberen.Athena.AthenaEngine.QueryResultWriter;
using Talberen.Athena.AthenaEngine.ShuttleQuery;
using Talberen.Common.SapConnectorApi;
using Xunit;

namespace Enterprise.Tests.Athena
{
    /// <summary>
    /// The query engine as its host drives it: queries on tables KNA1 and VBAK of the SAP stand-in,
    /// saved, opened and run into the XML, text and spreadsheet writers.
    /// </summary>
    public class AthenaQueryTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance, so repeated or parallel tests do not share query, result
        /// or authorization files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "athena-" + Guid.NewGuid().ToString("N"));

        public AthenaQueryTests()
        {
            Directory.CreateDirectory(_folder);
            // Three customers are in DE and one, 0000001001, is in FR. Orders 4711 and 4713 belong
            // to customer 1002 and order 4712 to the FR customer; the run, join and cap tests
            // count these rows.
            DataSet sap = new DataSet("SAP");
            DataTable kna1 = sap.Tables.Add("KNA1");
            // These MaxLength values match the FieldSize each test gives the field in Field().
            // REMARK is the 1024-wide column that only the wide-field test adds.
            kna1.Columns.Add("KUNNR", typeof(string)).MaxLength = 10;
            kna1.Columns.Add("NAME1", typeof(string)).MaxLength = 35;
            kna1.Columns.Add("LAND1", typeof(string)).MaxLength = 3;
            kna1.Columns.Add("REMARK", typeof(string)).MaxLength = 1024;
            kna1.Rows.Add("0000001000", "Becker Berlin", "DE", "");
            kna1.Rows.Add("0000001001", "Lyon Textiles", "FR", "");
            kna1.Rows.Add("0000001002", "Hansa Hamburg", "DE", "");
            kna1.Rows.Add("0000001003", "Main Frankfurt", "DE", "");
            DataTable vbak = sap.Tables.Add("VBAK");
            vbak.Columns.Add("VBELN", typeof(string)).MaxLength = 10;
            vbak.Columns.Add("KUNNR", typeof(string)).MaxLength = 10;
            vbak.Rows.Add("0000004711", "0000001002");
            vbak.Rows.Add("0000004712", "0000001001");
            vbak.Rows.Add("0000004713", "0000001002");
            string sapFile = Path.Combine(_folder, "sap.xml");
            // WriteSchema puts the inline schema in the file, so the column types and lengths
            // travel with the rows.
            sap.WriteXml(sapFile, XmlWriteMode.WriteSchema);
            // This is a process-wide setting, so Dispose clears it and it does not outlive this
            // instance's folder.
            Environment.SetEnvironmentVariable("SAP_SYSTEM", sapFile);

            // The user's field authorization list: no field is restricted.
            DataTable authorizations = new DataTable("FieldsAuthorization");
            foreach (string column in new[] { "TableName", "FieldName", "ObjectName", "FieldText", "AuthoText", "Client", "SystemName" })
                authorizations.Columns.Add(column, typeof(string));
            // The path is static, so it must be set before WriteAuthorizationFields; each instance
            // points it at its own folder.
            AuthorizationFields.MstrAuthoFilePath = Path.Combine(_folder, "FieldsAuthorization.xml");
            AuthorizationFields.WriteAuthorizationFields(authorizations);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SAP_SYSTEM", null);
            // The recursive delete removes the data set, the saved queries and every result file
            // the test wrote.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Each run in the tests gets a newly opened connection from here.
        /// </summary>
        internal static SapConnector Connector()
        {
            SapConnector connector = new SapConnector { SystemName = "DEV", ApplicationServer = "localhost", SystemNumber = "00", Client = "800", UserName = "TESTER", Password = "secret" };
            connector.OpenConnection();
            connector.FillQueryShuttleProperties(10300);
            return connector;
        }

        /// <summary>
        /// Every field built here is a KNA1 CHAR string database column; RunJoin moves one to VBAK
        /// by overwriting its table names. Output false keeps a field out of the written result,
        /// but the field can still carry criteria.
        /// </summary>
        private static FieldDetail Field(string name, int size, bool output)
        {
            return new FieldDetail { TableActualName = "KNA1", TableDisplayName = "KNA1", FieldName = name, FieldDescription = name, FieldSize = size, FieldSapType = "CHAR", FieldType = QSDataTypes.String, TypeOfRow = RowType.DatabaseRow, Output = output };
        }

        /// <summary>A query on KNA1 for customers of one country, written by the given writer.</summary>
        internal AthenaQuery NewQuery(string country, ResultWriterType writerType, string resultFile)
        {
            // The SQL text names only KUNNR and NAME1. LAND1 reaches the run only as a criteria
            // field, and its "= country" condition becomes the where clause that the save test
            // checks.
            AthenaQuery query = new AthenaQuery(AppEdition.querySHUTTLE);
            query.MobjHeader.QueryType = QueryDatasourceType.Table;
            query.InitalizeRunInfo(QueryDatasourceType.Table);
            query.MobjRunInfo.SqlQueryText = "SELECT KNA1~KUNNR, KNA1~NAME1 FROM KNA1";
            query.MobjRunInfo.IsSingleTableQuery = true;
            query.MobjRunInfo.TablesUsed = "KNA1";
            query.MobjFieldList.ListOfFields = new FieldBindingList();
            query.MobjFieldList.ListOfFields.Add(Field("KUNNR", 10, true));
            query.MobjFieldList.ListOfFields.Add(Field("NAME1", 35, true));
            FieldDetail land = Field("LAND1", 3, false);
            land.Criteria = true;
            FieldCondition condition = land.AddNewCondition();
            condition.Operator = "=";
            condition.SetValueInCondition(country, DataValueType.UserDefined, false);
            query.MobjFieldList.ListOfFields.Add(land);
            // This is called after all three fields are added, so the mapper holds one row for
            // each output field: two, KUNNR and NAME1. Tests that add fields later must call it
            // again.
            query.MobjFieldList.PopulateMapperDataTable(query.MdtMapperData);
            query.MobjResultWriter = ResultWriter.GetReportTypeObject(writerType);
            query.MobjResultWriter.ResultFileName = resultFile;
            // The type is written out in full because System.IO.TextWriter is also in scope. The
            // semicolon and newline delimiters give lines such as KUNNR;NAME1.
            if (query.MobjResultWriter is Talberen.Athena.AthenaEngine.QueryResultWriter.TextWriter)
            {
                ((Talberen.Athena.AthenaEngine.QueryResultWriter.TextWriter)query.MobjResultWriter).FieldDelimeter = ";";
                ((Talberen.Athena.AthenaEngine.QueryResultWriter.TextWriter)query.MobjResultWriter).RecordDelimeter = "\n";
            }
            // Stores the writer's class name, for example XmlWriter, in the run info next to the
            // writer object itself.
            query.MobjRunInfo.ResultWriterType = query.MobjResultWriter.GetType().Name;
            // The result is written and left closed, not opened for the user.
            query.MobjAdvanceRunInfo.SaveAndClose = true;
            return query;
        }

        [Fact]
        public void SavedQueryOpensWithItsTableFieldsAndCondition()
        {
            string file = Path.Combine(_folder, "customers.xml");
            // The query is saved with an XML writer and signed before it is opened, in the same
            // order the run test follows.
            NewQuery("DE", ResultWriterType.XML, Path.Combine(_folder, "out.xml")).Save(file);
            Assert.True(Signatures.SigningXML(file));

            AthenaQuery opened = new AthenaQuery(AppEdition.querySHUTTLE);
            Assert.True(opened.Open(file));

            Assert.Equal(QueryDatasourceType.Table, opened.MobjHeader.QueryType);
            Assert.Equal("SELECT KNA1~KUNNR, KNA1~NAME1 FROM KNA1", opened.MobjRunInfo.SqlQueryText);
            // There are two mapper rows because LAND1 has Output false, so only KUNNR and NAME1
            // are mapped.
            Assert.Equal(2, opened.MdtMapperData.Rows.Count);
            Assert.Contains("LAND1", opened.MobjFieldList.GetRunningWhereClauseForTableQuery());
            // The country appears in quotes, so the condition value is carried into the where
            // clause as a text literal.
            Assert.Contains("'DE'", opened.MobjFieldList.GetRunningWhereClauseForTableQuery());
            Assert.IsType<Talberen.Athena.AthenaEngine.QueryResultWriter.XmlWriter>(opened.MobjResultWriter);
            Assert.Equal(Path.Combine(_folder, "out.xml"), opened.MobjResultWriter.ResultFileName);
        }

        [Fact]
        public void RunWritesTheRowsMeetingTheConditionToXmlAndText()
        {
            // As the host does: the query file is opened, then run.
            string file = Path.Combine(_folder, "customers.xml");
            string xml = Path.Combine(_folder, "customers-de.xml");
            NewQuery("DE", ResultWriterType.XML, xml).Save(file);
            Signatures.SigningXML(file);
            AthenaQuery opened = new AthenaQuery(AppEdition.querySHUTTLE);
            opened.Open(file);
            // The opened query runs with DE, so only the three DE customers of the four reach the
            // file, in their stored order. The XML column names take the form table.field, for
            // example KNA1.NAME1.
            Assert.True(opened.Run(Connector()));
            DataSet written = new DataSet();
            written.ReadXml(xml);
            Assert.Equal(new[] { "Becker Berlin", "Hansa Hamburg", "Main Frankfurt" },
                written.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["KNA1.NAME1"]).ToArray());

            string text = Path.Combine(_folder, "customers-fr.txt");
            // This query is built and run without saving. FR matches only customer 1001, so the
            // text file holds the header line and one record.
            Assert.True(NewQuery("FR", ResultWriterType.Text, text).Run(Connector()));
            Assert.Equal(new[] { "KUNNR;NAME1", "0000001001;Lyon Textiles" }, File.ReadAllLines(text));
        }

        [Fact]
        public void TextRunSeparatesValuesWithAWholeLongerFieldDelimiter()
        {
            string text = Path.Combine(_folder, "customers-fr.txt");
            AthenaQuery query = NewQuery("FR", ResultWriterType.Text, text);
            ((Talberen.Athena.AthenaEngine.QueryResultWriter.TextWriter)query.MobjResultWriter).FieldDelimeter = "||";
            Assert.True(query.Run(Connector()));
            Assert.Equal(new[] { "KUNNR||NAME1", "0000001001||Lyon Textiles" }, File.ReadAllLines(text));
        }

        [Fact]
        public void JoinRunStagesBothTablesAndWritesTheMatchingPairs()
        {
            string xml = Path.Combine(_folder, "orders.xml");
            // A join with no extra criteria. Customer 1002 is the only DE customer with orders, so
            // 4711 and 4713 come back and the FR order 4712 does not. Sorting makes the check
            // independent of the order in which the join writes rows.
            DataSet written = RunJoin(xml, name => { });
            Assert.Equal(new[] { "0000004711", "0000004713" },
                written.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["VBAK.VBELN"]).OrderBy(v => v).ToArray());
        }

        // A KNA1-VBAK join of the customers of Germany, run as the host runs it, and its written result.
        private DataSet RunJoin(string xml, Action<FieldDetail> onName)
        {
            // Starts from the DE query and overwrites its SQL, its single-table flag and its table
            // list, so the run treats it as a two-table query.
            AthenaQuery query = NewQuery("DE", ResultWriterType.XML, xml);
            query.MobjRunInfo.SqlQueryText = "SELECT KNA1~KUNNR, KNA1~NAME1, VBAK~VBELN FROM KNA1 INNER JOIN VBAK ON KNA1~KUNNR = VBAK~KUNNR";
            query.MobjRunInfo.IsSingleTableQuery = false;
            query.MobjRunInfo.TablesUsed = "KNA1,VBAK";
            // The hook receives NAME1, the second field, before the mapper is rebuilt, so a test
            // can add criteria to it.
            onName(query.MobjFieldList.ListOfFields[1]);
            FieldDetail order = Field("VBELN", 10, true);
            order.TableActualName = order.TableDisplayName = "VBAK";
            query.MobjFieldList.ListOfFields.Add(order);
            // The mapper is rebuilt because VBELN was added after NewQuery filled it; otherwise
            // the order number would have no mapper row.
            query.MobjFieldList.PopulateMapperDataTable(query.MdtMapperData);
            // An inner equality join on KUNNR, with both sides 10 wide as declared in the data
            // set.
            query.MobjVisualInfo.ListOfJoin = new System.Collections.Generic.List<TableJoinInfo>
            {
                new TableJoinInfo
                {
                    LeftTableName = "KNA1", LeftTableAliasName = "KNA1", LeftFieldName = "KUNNR", FullyQualifiedLeftFieldName = "KNA1.KUNNR", LeftFieldSize = 10,
                    RightTableName = "VBAK", RightTableAliasName = "VBAK", RightFieldName = "KUNNR", FullyQualifiedRightFieldName = "VBAK.KUNNR", RightFieldSize = 10,
                    JoinType = JoinTypeEngine.Inner, Operator = Operator.EQ
                }
            };

            Assert.True(query.Run(Connector()));

            DataSet written = new DataSet();
            written.ReadXml(xml);
            return written;
        }

        [Fact]
        public void JoinRunKeepsTheCriteriaWhenSapRefusesTheFirstRead()
        {
            // The stand-in refuses a LIKE pattern with a wildcard inside it, so the read of KNA1
            // is retried without its where clause.
            string xml = Path.Combine(_folder, "orders-h.xml");
            DataSet written = RunJoin(xml, name =>
            {
                name.Criteria = true;
                FieldCondition condition = name.AddNewCondition();
                condition.Operator = "LIKE";
                // The pattern H*g on NAME1 matches Hansa Hamburg. That customer has two orders, so
                // the expected result is the same name twice.
                condition.SetValueInCondition("H*g", DataValueType.UserDefined, false);
            });
            Assert.Equal(new[] { "Hansa Hamburg", "Hansa Hamburg" },
                written.Tables[0].Rows.Cast<DataRow>().Select(r => (string)r["KNA1.NAME1"]).ToArray());
        }

        [Fact]
        public void SpreadsheetRunFillsTheMappedColumnsFromTheStartRow()
        {
            // The spreadsheet writer keeps the workbook in DataSourceStream, which is read back
            // below.
            AthenaQuery query = NewQuery("DE", ResultWriterType.ExcelSpreadSheet, Path.Combine(_folder, "customers.xlsx"));
            ExcelSpreadSheet sheet = (ExcelSpreadSheet)query.MobjResultWriter;
            sheet.ResultDestination = "Customers";
            sheet.StartRow = 2;
            // MappedColumn places mapper row 0 (KUNNR) in column A and row 1 (NAME1) in column B.
            // The check below reads column 2, which is B.
            query.MdtMapperData.Rows[0][MapperDataFields.MappedColumn.ToString()] = "A";
            query.MdtMapperData.Rows[1][MapperDataFields.MappedColumn.ToString()] = "B";

            Assert.True(query.Run(Connector()));

            // The workbook is read from the writer's DataSourceStream bytes rather than from the
            // result file.
            using (var book = new ClosedXML.Excel.XLWorkbook(new MemoryStream(sheet.DataSourceStream)))
            {
                var customers = book.Worksheet("Customers");
                // With StartRow 2 and three DE customers, rows 2 to 4 are filled, and Range(2, 3)
                // yields exactly those rows.
                Assert.Equal(new[] { "Becker Berlin", "Hansa Hamburg", "Main Frankfurt" },
                    Enumerable.Range(2, 3).Select(row => customers.Cell(row, 2).GetString()).ToArray());
                // A1 stays empty, so nothing, not even a header, is written above the start row.
                Assert.True(customers.Cell(1, 1).IsEmpty());
            }
        }

        [Fact]
        public void LicensedRecordCapLimitsTheRowsExtracted()
        {
            string xml = Path.Combine(_folder, "capped.xml");
            AthenaQuery query = NewQuery("DE", ResultWriterType.XML, xml);
            query.MobjLicenseInformation.LicenseFeature = "QRY";
            // Three DE customers meet the condition, and the licence cap of 2 cuts the written
            // rows to two.
            query.MobjLicenseInformation.MaxNumberOfRecords = 2;

            Assert.True(query.Run(Connector()));

            DataSet written = new DataSet();
            written.ReadXml(xml);
            Assert.Equal(2, written.Tables[0].Rows.Count);
        }

        [Fact]
        public void RunRefusesAFieldWiderThanTheReadTableLine()
        {
            string xml = Path.Combine(_folder, "wide.xml");
            AthenaQuery query = NewQuery("DE", ResultWriterType.XML, xml);
            query.MobjFieldList.ListOfFields.Add(Field("REMARK", 1024, true));
            // REMARK is added after NewQuery filled the mapper, so the mapper is rebuilt to
            // include this 1024-wide field.
            query.MobjFieldList.PopulateMapperDataTable(query.MdtMapperData);

            // The run must fail with an exception that names the field, and it must do so before
            // any result file exists.
            AthenaQueryException error = Assert.Throws<AthenaQueryException>(() => query.Run(Connector()));

            Assert.Contains("REMARK", error.Message);
            Assert.False(File.Exists(xml));
        }

        [Fact]
        public void EndOfMonthConstantIsTheLastDayOfTheCurrentMonth()
        {
            // The expected values follow the calendar: in a 30-day month, EndOfMonth gives the
            // date ending in 30 and "EndOfMonth - 1" gives the date ending in 29, both as yyyyMMdd
            // text.
            DateTime today = DateTime.Now.Date;
            DateTime last = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month));
            Assert.Equal(last.ToString("yyyyMMdd"), new DateConstantManipulator("EndOfMonth").ConvertConstExpToValue());
            Assert.Equal(last.AddDays(-1).ToString("yyyyMMdd"), new DateConstantManipulator("EndOfMonth - 1").ConvertConstExpToValue());
        }
    }
}

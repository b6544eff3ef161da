using System;
using System.Data;
using System.IO;
using System.Text;
using Valranor.Cloud.Core.Actors.DataActors;
using Valranor.Cloud.Core.Actors.ImportActors;
using Valranor.Cloud.IO;
using Valranor.Cloud.IO.Csv;
using Valranor.Cloud.IO.Extensions.Pdf;
using Valranor.Cloud.IO.Zip;
using Valranor.Cloud.Toolkit.Query;
using Valranor.Cloud.Core;
using Valranor.Cloud.Core.Actors.AttachmentActors;
using Valranor.Cloud.Core.Actors.RecordActors;
using Valranor.Cloud.Toolkit.Data;
using Xunit;
using Record = Valranor.Cloud.Toolkit.Data.Record;

namespace Valranor.Cloud.Tests
{
    /// <summary>
    /// Runs the action director in a domain of its own, configured as the service instance is, so
    /// that the licence store's one-time start happens there.
    /// </summary>
    public class DirectorDomain : MarshalByRefObject
    {
        public static DirectorDomain Create()
        {
            var root = Path.Combine(Path.GetTempPath(), "director-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            var config = root + "app.config";
            File.WriteAllText(config, "<configuration><appSettings><add key=\"Valranor.Cloud.InstallationRootPath\" value=\"" + root + "\"/></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(root, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            return (DirectorDomain)domain.CreateInstanceAndUnwrap(typeof(DirectorDomain).Assembly.FullName, typeof(DirectorDomain).FullName);
        }

        public string Connect(string domain, string application)
        {
            var record = new Record { EntityName = "Authentication", Fields = new[] { new Field { Key = "DomainName", Value = domain }, new Field { Key = "Application", Value = application } } };
            try
            {
                return new ActionDirector().Connect("127.0.0.1", record);
            }
            catch (Exception ex)
            {
                return ex.GetBaseException().Message;
            }
        }

        public string Direct(string sessionId)
        {
            try
            {
                return Convert.ToString(new ActionDirector().Direct(sessionId, "127.0.0.1", "RetrieveRecord", new Record { EntityName = "demo" }));
            }
            catch (Exception ex)
            {
                return ex.GetBaseException().Message;
            }
        }
    }

    public class CoreTests
    {
        private static RecordData Action(string owner, string validator = null)
        {
            return new RecordData(new Record { EntityName = "Actions", Fields = new[] { new Field { Key = "Owner", Value = owner }, new Field { Key = "Validator", Value = validator } } });
        }

        [Fact]
        public void HandlerFactoryResolvesActionsToTheirActors()
        {
            Assert.IsType<CreateRecord>(HandlerFactory.PrepareRequest(Action("CreateRecord")));
            Assert.IsType<UploadAttachment>(HandlerFactory.PrepareRequest(Action("uploadattachment")));
            Assert.IsType<ActorRunner>(HandlerFactory.PrepareRequest(Action("File\\Actors\\Finance.ProfitAndLoss.exe")));

            Assert.Same(PassthroughValidator.Instance, HandlerFactory.CreateHandler(null, Action("CreateRecord")));
            Assert.IsType<DeleteRecord>(HandlerFactory.CreateHandler("DeleteRecord", Action("CreateRecord")));
            Assert.IsType<ActorRecordValidator>(HandlerFactory.CreateHandler("Url\\validators\\check.js", Action("CreateRecord")));
        }

        [Fact]
        public void DirectorChecksItsArgumentsThenStopsAtTheLicenceStore()
        {
            var director = DirectorDomain.Create();
            Assert.Equal("Domain name must be specified.", director.Connect(null, null));
            Assert.Equal("127.0.0.1", director.Connect("demo", "main"));
            Assert.Equal("Invalid session id.", director.Direct(""));
            Assert.Equal("Invalid context key", director.Direct("abc"));
            Assert.Equal("Hidden string Module.dp(613231487u) is not in the source.", director.Connect("demo", "Finance"));
            Assert.Equal("Hidden string Module.dp(613231487u) is not in the source.", director.Direct("abcd"));
        }

        [Fact]
        public void SqlQueryBuilderBuildsClauses()
        {
            var filter = new Filter
            {
                Operator = FilterOperator.And,
                Conditions = new[]
                {
                    new Condition { FieldName = "Name", Operator = ConditionOperator.Equal, Values = new object[] { "a\"b" } },
                    new Condition { FieldName = "Code", Operator = ConditionOperator.Contains, IsNot = true, Values = new object[] { "x&amp;y" } },
                    new Condition { FieldName = "Note", Operator = ConditionOperator.Like, Values = new object[] { "a&quot;b" } },
                    new Condition { FieldName = "Kind", Operator = ConditionOperator.In, Values = new object[] { "1", null, "2" } },
                    new Condition { FieldName = "l.Date", Operator = ConditionOperator.Between, Values = new object[] { "2026-01-01", "2026-02-01" } },
                    new Condition { FieldName = "[Closed]", Operator = ConditionOperator.IsNull },
                    new Condition { FieldName = "DueDate", Operator = ConditionOperator.GreaterThanEqual, ServerValue = ConditionServerValue.CurrentDate, Values = new object[] { "@now", "'2D'" } },
                }
            };
            var clause = SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot("Ledger"), filter, new System.Collections.Generic.Dictionary<string, string>());
            Assert.Equal("(\"Ledger\".Name = \"a\"\"b\") AND (\"Ledger\".Code NOT LIKE \"%x&y%\") AND (\"Ledger\".Note LIKE \"a\"\"b\") AND (\"Ledger\".Kind IN (\"1\", \"2\")) AND "
                + "(l.Date BETWEEN \"2026-01-01\" AND \"2026-02-01\") AND (\"Ledger\".Closed IS NULL) AND (\"Ledger\".DueDate >= \"" + DateTime.UtcNow.Date.AddDays(2) + "\") ", clause.ToString());
            // A sub-filter stands in brackets; a filter with no conditions gives no clause.
            var nested = new Filter { Operator = FilterOperator.Or, Conditions = new[] { filter.Conditions[0] }, SubFilters = new[] { new Filter { Operator = FilterOperator.And, Conditions = new[] { filter.Conditions[3] } } } };
            Assert.Equal("(\"Ledger\".Name = \"a\"\"b\") OR ((\"Ledger\".Kind IN (\"1\", \"2\")) )", SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot("Ledger"), nested, new System.Collections.Generic.Dictionary<string, string>()).ToString());
            Assert.Null(SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot("Ledger"), new Filter(), null));

            var child = new Filter { Conditions = new[] { new Condition { FieldName = "ParentId", Operator = ConditionOperator.ChildOf, Values = new object[] { "Account", "ParentId" } } } };
            Assert.Equal("A hierarchy condition needs an entity, a field and a record id",
                Assert.Throws<ArgumentException>(() => SqlQueryBuilder.BuildFilterClause(SqlQueryBuilder.QuoteIdentifierWithDot("Account"), child, null)).Message);

            var joins = new object[] { new Join { Operator = JoinOperator.LeftOuter, ToEntity = "Account", ToAlias = "a", FromField = "AccountId", ToField = "a.AccountId" } };
            var record = new Record { EntityName = "Ledger", Fields = new[] { new Field { Key = "FTS-Joins", Value = joins } } };
            Assert.Equal("(\"Ledger\" LEFT JOIN Account AS a ON \"AccountId\" = \"a\".\"AccountId\")", SqlQueryBuilder.BuildRecordQuery(record).ToString());
            Assert.Equal("a.\"Name\" desc, \"Code\"", SqlQueryBuilder.NormalizeColumnList("a.Name desc, [Code]"));
        }

        [Fact]
        public void ActorsRefuseIncompleteInput()
        {
            var empty = new Record { EntityName = "Ledger", Fields = new Field[0] };
            Assert.Equal("The option set id is required.", Assert.Throws<ArgumentException>(() => new RetrieveOptionSet().Validate(empty)).Message);
            Assert.Equal("The cookie is required.", Assert.Throws<ArgumentException>(() => new RetrieveSiteMap().Validate(empty)).Message);
            Assert.Equal("The entity id is required.", Assert.Throws<ArgumentException>(() => new RetrieveFormSchema().Validate(empty)).Message);
            var relation = new Record { EntityName = "Ledger", Fields = new[] { new Field { Key = "prefix", Value = "N2_" } } };
            Assert.Equal("The prefix must be N1_, N21_ or N12_.", Assert.Throws<ArgumentException>(() => new RetrieveRelationInfo().Validate(relation)).Message);
            relation.Fields[0].Value = "n12_";
            Assert.Same(relation, new RetrieveRelationInfo().Validate(relation));

            Assert.Equal("No data to import.", Assert.Throws<ArgumentException>(() => new ImportData().Validate(empty)).Message);
            Assert.Equal("A file name and the file data are required.", Assert.Throws<ArgumentException>(() => new UploadAttachment().Validate(empty)).Message);
            Assert.Equal("", new UploadAttachment().Perform(empty));
            // Bytes from a JSON client arrive as numbers and are handed on as bytes.
            var solution = new Record { EntityName = "Solution", Fields = new[] { new Field { Key = "data", Value = new object[] { 80, 75, 3, 4 } } } };
            Assert.Equal(new byte[] { 80, 75, 3, 4 }, new ImportSolution().Validate(solution).GetFieldValue("data"));
        }

        [Fact]
        public void FileFormatsRoundTrip()
        {
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Columns.Add("Note");
            table.Rows.Add("Ha, Noi", "said \"hi\"\nthen left");
            var csv = new MemoryStream();
            using (var writer = new CsvWriter(csv))
                writer.Write(table, true);

            using (var reader = new CsvReader(new StreamReader(new MemoryStream(ConvertSheet.ConvertToCsvData(ConvertSheet.ConvertToExcelData(csv.ToArray())))), true))
            {
                Assert.Equal(new[] { "Name", "Note" }, reader.GetFieldHeaders());
                Assert.True(reader.ReadNextRecord());
                Assert.Equal("Ha, Noi", reader[0]);
                Assert.Equal("said \"hi\"\nthen left", reader[1].Replace("\r\n", "\n"));
                Assert.False(reader.ReadNextRecord());
            }

            var zip = new MemoryStream();
            using (var writer = new ZipStreamWriter(zip))
            {
                writer.Write("a/one.csv", new MemoryStream(csv.ToArray()));
                writer.Write("two.txt", new MemoryStream(Encoding.UTF8.GetBytes("2")));
            }
            zip.Position = 0;
            using (var reader = new ZipStreamReader(zip))
            {
                Assert.True(reader.ReadNextFile());
                var first = reader.CurrentStream;
                Assert.Equal("a/one.csv", reader.CurrentName);
                Assert.True(reader.ReadNextFile());
                Assert.Equal("two.txt", reader.CurrentName);
                Assert.False(reader.ReadNextFile());
                Assert.Equal(csv.Length, first.Length);
            }

            var pdf = PdfGenerator.GeneratePdfData(new string('x', 300) + "\nline two", PageSize.A5, PageOrientation.Landscape, PageMargin.Parse("20,20,20,20"));
            Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        }
    }
}

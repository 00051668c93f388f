/*
 * Runs the exporter end to end: each test writes XML page, list and manifest files into its own
 * temporary folder, calls the private ExportFileManifest by reflection on an ExportManifest built
 * from that manifest, captures what it prints, and then reads the target table back through
 * Npgsql. All tests use one PostgreSQL database through a fixed connection string, and each drops
 * and recreates its table first, so it starts from a known table whatever ran before it. Main is
 * called only to check that the licence refusal is all it prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using Npgsql;
using Xunit;

// The tests share the console and one database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvbeVan.ExportReportToDb.Tests
{
    /// <summary>
    /// Each job behind the licence check: ExportManifest and the private ExportFileManifest, joined as Main joins them,
    /// against the PostgreSQL that stands in for SQL Server (stubs/start-postgres) and files that stand in for SharePoint.
    /// </summary>
    public class ExportReportToDbTests
    {
        /// <summary>
        /// The manifests put this string in their connection attribute, and Sql reads results
        /// through it, so the exporter and the assertions see the same database.
        /// </summary>
        private const string Connection = "Server=127.0.0.1;Database=exportreport;User Id=postgres;Password=postgres";

        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh folder and its
        /// files never meet another test's.
        /// </summary>
        private readonly string m_folder = Directory.CreateTempSubdirectory("exportreport").FullName;

        private string Write(string name, string xml)
        {
            string path = Path.Combine(m_folder, name);
            // Creates the subfolders named in the path, so a name such as "site/north/Sales.xml"
            // builds the folder tree that a query-file export reads as nested webs.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, xml);
            return path;
        }

        private static string Rows(params string[] rows)
        {
            // Rows("a", "b") gives "<Rows><Row>a</Row><Row>b</Row></Rows>"; with no arguments it
            // still gives one empty Row.
            return "<Rows><Row>" + string.Join("</Row><Row>", rows) + "</Row></Rows>";
        }

        private static string Field(string name, string value)
        {
            return "<Field Name=\"" + name + "\">" + value + "</Field>";
        }

        private string WebPartSource(string page, string webPartId)
        {
            // The page is always written as page.xml, so a second call in the same test replaces
            // the first page.
            return "<SourceData type=\"WebPart\"><WebPart pageUrl=\"" + Write("page.xml", page) + "\" webPartId=\"" + webPartId + "\" /></SourceData>";
        }

        /// <summary>
        /// The mappings are space-separated source=target pairs, so "Id=id Name=name" becomes two
        /// Column elements, the first with sourceName Id and targetName id.
        /// </summary>
        private string Manifest(string source, string table, string mappings, bool clearTable = true, string olapData = "")
        {
            string columns = "";
            foreach (string mapping in mappings.Split(' '))
            {
                columns += "<Column sourceName=\"" + mapping.Split('=')[0] + "\" targetName=\"" + mapping.Split('=')[1] + "\" />";
            }

            // clearTable is lower-cased because bool.ToString gives "True" or "False". The
            // manifest always goes to manifest.xml, replacing any earlier one.
            return Write("manifest.xml", "<CubeFeedManifest xmlns=\"" + ExportManifest.CubeFeedManifestFileNamespace + "\">" + source
                + "<TargetData clearTable=\"" + clearTable.ToString().ToLower() + "\" connection=\"" + Connection + "\" tableName=\"" + table + "\">"
                + "<ColumnMappings>" + columns + "</ColumnMappings></TargetData>" + olapData + "</CubeFeedManifest>");
        }

        private static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even when the action throws, because every test shares
                // the console.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs the manifest as Main does once past the licence check.
        /// </summary>
        private static string Export(string manifestFile)
        {
            // ExportFileManifest is private and static, so it is found by reflection. Tests that
            // expect an error read it from the captured output, not from an exception.
            MethodInfo export = typeof(ExportReportToDb).GetMethod("ExportFileManifest", BindingFlags.NonPublic | BindingFlags.Static);
            return Capture(() => export.Invoke(null, new object[] { new ExportManifest(manifestFile) }));
        }

        private static List<string> Sql(string sql)
        {
            List<string> rows = new List<string>();
            using (NpgsqlConnection cn = new NpgsqlConnection(Connection))
            {
                cn.Open();
                using (NpgsqlDataReader reader = new NpgsqlCommand(sql, cn).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Only the first column of each row is kept, as text. A DROP/CREATE batch
                        // returns no rows and so yields an empty list.
                        rows.Add(reader.GetValue(0).ToString());
                    }
                }
            }
            return rows;
        }

        [Fact]
        public void Main_WithoutEnterpriseLicence_PrintsTheLicenceMessageOnly()
        {
            MethodInfo main = typeof(ExportReportToDb).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

            string output = Capture(() => main.Invoke(null, new object[] { new string[] { "-m", "some.xml" } }));

            // The whole output must equal the licence line and a newline, so anything else printed
            // fails the test.
            Assert.Equal("You do not have a valid Enterprise Licence. Please e-mail sales@vendor.example, or go to http://www.vendor.example/eval for more information." + Environment.NewLine, output);
        }

        [Fact]
        public void Manifest_ThatIsMissingOrWrong_IsRefusedBeforeTheDatabase()
        {
            Assert.Throws<FileNotFoundException>(() => new ExportManifest(Path.Combine(m_folder, "none.xml")));

            string badType = Manifest("<SourceData type=\"Excel\" />", "t", "a=a");
            Assert.Equal("SourceData attribute type does not contain a valid value : Excel", Assert.Throws<ArgumentException>(() => new ExportManifest(badType)).Message);

            // The lower-case "webpart" type passes, because the error names the missing webPartId
            // and not the type.
            string noWebPartId = Manifest("<SourceData type=\"webpart\"><WebPart pageUrl=\"page.xml\" /></SourceData>", "t", "a=a");
            Assert.Contains("webPartId", Assert.Throws<ArgumentException>(() => new ExportManifest(noWebPartId)).Message);
        }

        [Fact]
        public void WebPartExport_InsertsTheMatchingPartsRows_ConvertedByColumnType()
        {
            Sql("DROP TABLE IF EXISTS typed; CREATE TABLE typed (id integer, active boolean, created timestamp, amount numeric(10,2), ratio double precision, name text, big bigint, note text)");
            string page = "<Page><WebPart ID=\"other\"><Data>" + Rows(Field("Id", "99")) + "</Data></WebPart><WebPart ID=\"sales\"><Data>"
                + Rows(Field("Id", "1") + Field("Active", "TRUE") + Field("Created", "2024-03-01T13:45:00+02:00") + Field("Amount", "12.5")
                    + Field("Ratio", "0.25") + Field("Name", "Widget") + Field("Big", "9000000000") + Field("Extra", "left out"),
                    Field("Id", "2") + Field("Active", "no") + Field("Created", "2024-03-02") + Field("Amount", "n/a"))
                + "</Data></WebPart></Page>";

            Export(Manifest(WebPartSource(page, "sales"), "typed",
                "Id=id Active=active Created=created Amount=amount Ratio=ratio Name=name Big=big Note=note"));

            // Row 1: "2024-03-01T13:45:00+02:00" is stored as the UTC time 11:45, 12.5 becomes
            // 12.50 in numeric(10,2), Extra has no mapping and is dropped, and Note is mapped but
            // absent, so it is NULL. Row 2: "no" gives f, "n/a" gives 0.00, and a date alone gives
            // midnight.
            Assert.Equal(new[] { "1|t|2024-03-01 11:45:00|12.50|0.25|Widget|9000000000|NULL", "2|f|2024-03-02 00:00:00|0.00|NULL|NULL|NULL|NULL" },
                Sql("SELECT concat_ws('|', id, active, created, amount, coalesce(ratio::text, 'NULL'), coalesce(name, 'NULL'), coalesce(big::text, 'NULL'), coalesce(note, 'NULL')) FROM typed ORDER BY id"));
        }

        [Fact]
        public void ClearTable_EmptiesTheTableOnlyWhenTrue()
        {
            Sql("DROP TABLE IF EXISTS cleared; CREATE TABLE cleared (name text); INSERT INTO cleared VALUES ('before')");
            string source = WebPartSource("<Page><WebPart ID=\"1\"><Data>" + Rows(Field("Name", "export")) + "</Data></WebPart></Page>", "1");

            Export(Manifest(source, "cleared", "Name=name", clearTable: false));
            // With clearTable false, the existing row stays next to the exported one.
            Assert.Equal(new[] { "before", "export" }, Sql("SELECT name FROM cleared ORDER BY name"));

            Export(Manifest(source, "cleared", "Name=name", clearTable: true));
            // With clearTable true, both earlier rows are removed before the insert.
            Assert.Equal(new[] { "export" }, Sql("SELECT name FROM cleared"));
        }

        [Fact]
        public void MappingToAMissingColumn_IsReportedAndInsertsNothing()
        {
            Sql("DROP TABLE IF EXISTS missing; CREATE TABLE missing (name text)");
            string source = WebPartSource("<Page><WebPart ID=\"1\"><Data>" + Rows(Field("Name", "x")) + "</Data></WebPart></Page>", "1");

            string output = Export(Manifest(source, "missing", "Name=name Code=code"));

            // One mapping to a column that does not exist stops the whole export: not even the
            // valid name column is written.
            Assert.Contains("The field \"code\" does not exist in the target table \"missing\"", output);
            Assert.Empty(Sql("SELECT name FROM missing"));
        }

        [Fact]
        public void ReportWithoutRows_OrWithoutTheWebPart_IsReportedAndInsertsNothing()
        {
            Sql("DROP TABLE IF EXISTS norows; CREATE TABLE norows (name text)");
            string page = "<Page><WebPart ID=\"empty\"><Data><Rows /></Data></WebPart></Page>";

            // <Rows /> holds no Row element, so the export prints a message and inserts nothing.
            Assert.Contains("There are no data rows present in the xml data.", Export(Manifest(WebPartSource(page, "empty"), "norows", "Name=name")));
            // The ArgumentException from the page lookup is expected as printed text.
            Assert.Contains("The web part \"absent\" was not found", Export(Manifest(WebPartSource(page, "absent"), "norows", "Name=name")));
            Assert.Empty(Sql("SELECT name FROM norows"));
        }

        [Fact]
        public void QueryFileExport_ReadsTheListFromEveryWeb_ThenSaysOlapIsNotSupported()
        {
            Sql("DROP TABLE IF EXISTS sales; CREATE TABLE sales (name text)");
            Write("site/Sales.xml", Rows(Field("Name", "root")));
            Write("site/north/Sales.xml", Rows(Field("Name", "north")));
            // Other.xml is not read, because the query names the Sales list only.
            Write("site/north/Other.xml", Rows(Field("Name", "other list")));
            Write("site/queries/sales.xml", "<Query List=\"Sales\" />");
            // rootHref is a file URI of the site folder. Because fileSourceType is SharePoint, the
            // relative filePath is resolved against that folder. The queries subfolder holds no
            // Sales.xml and so adds no rows.
            string source = "<SourceData type=\"QueryFile\"><QueryFile filePath=\"queries/sales.xml\" rootHref=\"" + new Uri(Path.Combine(m_folder, "site")) + "\" fileSourceType=\"SharePoint\" scope=\"Recursive\" /></SourceData>";
            string olapData = "<OlapData serverName=\"olap\" databaseName=\"sales\" cubeName=\"Sales\" refreshCube=\"true\" />";

            string output = Export(Manifest(source, "sales", "Name=name", olapData: olapData));

            // The expected order follows AppendListRows: the root web first, then its sub-webs.
            Assert.Equal(new[] { "root", "north" }, Sql("SELECT name FROM sales"));
            // refreshCube is true, yet the rows are still inserted; the OLAP message must be the
            // last line printed.
            Assert.EndsWith("The OLAP processing is no longer supported - the cube has not been refreshed!" + Environment.NewLine, output);
        }
    }
}

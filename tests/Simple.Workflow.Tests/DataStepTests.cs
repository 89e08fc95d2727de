/*
 * Each test builds SQLite databases, files or host tables in a per-test sandbox, writes a job
 * whose steps read from one source and write, merge or mark rows, and then runs it. It checks the
 * result by reading the databases and the saved job back. Sources and writers are tied together by
 * step name: a writer's DataSource or a merge's MergeSource names the step that feeds it. Some
 * tests run the same job twice, so what a run saves into the job file or the source table decides
 * what the next run reads. The last two tests call the row sources directly, without a job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuickBooksDesktop;
using Simple.Workflow.Engine;
using Simple.Workflow.Engine.Steps;
using Simple.Workflow.Job;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The database, delimited-file and host-table steps, run from job files on SQLite through ODBC.</summary>
    public class DataStepTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own sandbox, and Dispose
        /// below releases it when the test ends.
        /// </summary>
        private readonly Sandbox _box = new Sandbox();

        public void Dispose() => _box.Dispose();


        /// <summary>
        /// Builds the inner XML of a source step. With UseCustomSelectStr passed in extra, the
        /// table argument is a whole SELECT statement and not a table name.
        /// </summary>
        private static string Source(string connection, string table, string extra = "") =>
            "<ConnectionString>" + connection + "</ConnectionString><SelectString>" + table + "</SelectString>" + extra;

        /// <summary>
        /// Builds the inner XML of a write step. It is always fed by the step named Source, unless
        /// a caller replaces that element, as the folder test does.
        /// </summary>
        private static string Write(string connection, string table, string extra) =>
            "<DataSource>Source</DataSource><ConnectionString>" + connection + "</ConnectionString><DestTable>" + table + "</DestTable>" + extra;

        /// <summary>
        /// Every write test copies into this table. Origin is filled only by the constant mapping
        /// in CopyMappings.
        /// </summary>
        private string Target() => _box.Database("target.db", "CREATE TABLE Copy (Name TEXT, Qty INTEGER, Origin TEXT)");

        /// <summary>
        /// Joins each copied row as Name/Qty/Origin, so a NULL column shows as nothing after its
        /// slash. For example, a row with no Origin mapping reads "Old/1/".
        /// </summary>
        private static string[] Copied(string target) =>
            Sandbox.Query(target, "SELECT * FROM Copy").Select(r => r["Name"] + "/" + r["Qty"] + "/" + r["Origin"]).ToArray();

        /// <summary>
        /// %Name% and %Qty% take the source columns of those names, while "from the shop" is
        /// written as a literal into every row.
        /// </summary>
        private const string CopyMappings = "<Mapping><XPath>Name</XPath><Field>%Name%</Field></Mapping><Mapping><XPath>Qty</XPath><Field>%Qty%</Field></Mapping>"
            + "<Mapping><XPath>Origin</XPath><Field>from the shop</Field></Mapping>";

        [Fact]
        public void DatabaseRowsAreCopiedThroughTheMappingsWithTheCredentialsAndThePasswordIsStoredEncrypted()
        {
            // The source has two rows, and both the reader and the writer are given the same user
            // name and password.
            string source = _box.Database("source.db", "CREATE TABLE Items (Name TEXT, Qty INTEGER)", "INSERT INTO Items VALUES ('Bolt', 3), ('Nut', 5)");
            string target = Target();
            string job = _box.WriteJob("Copy", null,
                ("Source", 4, Source(source, "Items", "<UserID>clerk</UserID><Password>s3cret</Password>")),
                ("Write", 7, Write(target, "Copy", CopyMappings + "<UserID>clerk</UserID><Password>s3cret</Password>")));
            // Loading and saving the job once rewrites it through the job file code, which is why
            // the bare password is no longer in the file when the assertions read it.
            WorkflowProcedureFile.Save(WorkflowProcedureFile.Load(job), job);

            // Runs the job, then checks that both rows arrive, that the file keeps no plain
            // password while a load still yields it, and that the log reports the count.
            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            Assert.Equal(new[] { "Bolt/3/from the shop", "Nut/5/from the shop" }, Copied(target));
            Assert.DoesNotContain("s3cret", File.ReadAllText(job));
            Assert.Equal("s3cret", WorkflowProcedureFile.Load(job).Steps[1].TypeDataAs<DataToOdbcSettings>().Password);
            Assert.Contains("2 of 2 row(s) imported into Copy", result.Log);
        }

        [Fact]
        public void ChangeValueReadsOnlyUnprocessedRowsAndMarksEachInItsColumnType()
        {
            // Bolt and Pin start unprocessed (Done 0) while Nut is already done. The Sent column
            // starts False for every row.
            string source = _box.Database("source.db", "CREATE TABLE Items (Name TEXT, Qty INTEGER, Done INTEGER, Sent BOOLEAN)",
                "INSERT INTO Items VALUES ('Bolt', 3, 0, 0), ('Nut', 5, 1, 0), ('Pin', 7, 0, 0)");
            string target = Target();
            // This job marks rows in the integer Done column, changing 0 to 1, after each one is
            // written.
            string byNumber = _box.WriteJob("ByNumber", null, ("Source", 4, Source(source, "Items")),
                ("Write", 7, Write(target, "Copy", CopyMappings + "<ProcessType>1</ProcessType><ProgressField>Done</ProgressField>"
                    + "<ProgressFieldType>3</ProgressFieldType><UnprocessedValue>0</UnprocessedValue><ProcessedValue>1</ProcessedValue>")));
            // This job marks rows in the BOOLEAN Sent column, reading False as unprocessed and
            // writing True.
            string byFlag = _box.WriteJob("ByFlag", null, ("Source", 4, Source(source, "Items")),
                ("Write", 7, Write(target, "Copy", CopyMappings + "<ProcessType>1</ProcessType><ProgressField>Sent</ProgressField>"
                    + "<ProgressFieldType>11</ProgressFieldType><UnprocessedValue>False</UnprocessedValue><ProcessedValue>True</ProcessedValue>")));

            // The second run finds no row with Done 0, so the target still holds only the Bolt and
            // Pin rows copied by the first run.
            Assert.True(JobRunner.Run(byNumber).Succeeded);
            Assert.True(JobRunner.Run(byNumber).Succeeded);
            Assert.Equal(new[] { "Bolt/3/from the shop", "Pin/7/from the shop" }, Copied(target));
            // After the first run Nut was already 1, and Bolt and Pin have just been set, so every
            // Done is 1.
            Assert.Equal(new[] { "1", "1", "1" }, Sandbox.Query(source, "SELECT Done FROM Items").Select(r => r["Done"]));

            // Sent is still False on all three rows, so the flag job copies every row and marks
            // each one True.
            Assert.True(JobRunner.Run(byFlag).Succeeded);
            Assert.Equal(new[] { "True", "True", "True" }, Sandbox.Query(source, "SELECT Sent FROM Items").Select(r => r["Sent"]));
            // The target now holds 2 + 3 = 5 rows.
            Assert.Equal(5, Copied(target).Length);
        }

        [Fact]
        public void TrackProgressReadsRowsAfterTheSavedCursorInOrderAndSavesIt()
        {
            // The rows are inserted out of Id order, as Id 2 and then Id 1.
            string source = _box.Database("source.db", "CREATE TABLE Items (Id INTEGER, Name TEXT, Qty INTEGER)",
                "INSERT INTO Items VALUES (2, 'Nut', 5), (1, 'Bolt', 3)");
            string target = Target();
            // ProcessType 2 keeps a cursor on Id that starts at 0, and CurrentProgress saves it in
            // the job file between runs.
            string job = _box.WriteJob("Progress", null, ("Source", 4, Source(source, "Items")),
                ("Write", 7, Write(target, "Copy", CopyMappings + "<ProcessType>2</ProcessType><ProgressField>Id</ProgressField><CurrentProgress>0</CurrentProgress>")));

            // The first run copies Bolt (Id 1) and then Nut (Id 2). The second run sees only Pin
            // (Id 3), which is the one row past the saved cursor.
            JobRunResult first = JobRunner.Run(job);
            _box.Database("source.db", "INSERT INTO Items VALUES (3, 'Pin', 7)");
            JobRunResult second = JobRunner.Run(job);

            Assert.True(first.Succeeded && second.Succeeded, string.Join("\n", first.Log.Concat(second.Log)));
            // Bolt comes before Nut even though Nut was inserted first, so the rows are read in
            // progress-field order.
            Assert.Equal(new[] { "Bolt/3/from the shop", "Nut/5/from the shop", "Pin/7/from the shop" }, Copied(target));
            // The cursor written back to the job is the highest Id copied, which is 3.
            Assert.Equal("3", WorkflowProcedureFile.Load(job).Steps[1].TypeDataAs<DataToOdbcSettings>().CurrentProgress);
        }

        [Fact]
        public void ACustomSelectFeedsAStepAndIsMarkedInItsTableButCannotBeAMergeSource()
        {
            string source = _box.Database("source.db", "CREATE TABLE Items (Name TEXT, Qty INTEGER, Done INTEGER)", "INSERT INTO Items VALUES ('Bolt', 3, 0), ('Nut', 5, 0)");
            string target = Target();
            // Marks the SelectString as a complete SELECT statement and not a table name.
            string custom = "<UseCustomSelectStr>True</UseCustomSelectStr>";
            // The ">" is escaped as &gt; because the statement sits inside XML text. Only Nut has
            // Qty above 4, and its Qty is doubled to 10.
            string job = _box.WriteJob("Custom", null,
                ("Source", 4, Source(source, "SELECT Name, Qty * 2 AS Qty FROM Items WHERE Qty &gt; 4", custom)),
                ("Write", 7, Write(target, "Copy", CopyMappings)));
            // Here the custom select names the quoted table "Items", and the Done marks must still
            // reach that table.
            string marked = _box.WriteJob("Marked", null,
                ("Source", 4, Source(source, "SELECT Name, Qty, Done FROM \"Items\"", custom)),
                ("Write", 7, Write(target, "Copy", CopyMappings + "<ProcessType>1</ProcessType><ProgressField>Done</ProgressField>"
                    + "<ProgressFieldType>3</ProgressFieldType><UnprocessedValue>0</UnprocessedValue><ProcessedValue>1</ProcessedValue>")));
            // The same kind of source, used as a merge source, is expected to be refused when the
            // job runs.
            string merge = _box.WriteJob("Merge", null,
                ("Source", 4, Source(source, "SELECT * FROM Items", custom)),
                ("Merge", 8, "<MergeSource>Source</MergeSource><MatchSource>Source</MatchSource>"));

            Assert.True(JobRunner.Run(job).Succeeded);
            Assert.Equal(new[] { "Nut/10/from the shop" }, Copied(target));
            JobRunResult markedRun = JobRunner.Run(marked);
            Assert.True(markedRun.Succeeded, string.Join("\n", markedRun.Log));
            // Both rows were selected and written, so both are marked 1 in Items.
            Assert.Equal(new[] { "1", "1" }, Sandbox.Query(source, "SELECT Done FROM Items").Select(r => r["Done"]));
            JobRunResult refused = JobRunner.Run(merge);
            Assert.False(refused.Succeeded);
            // A refused merge makes the run fail with an Error, not just a log line.
            Assert.Contains("custom selection string", refused.Error.Message);
        }

        [Fact]
        public void MatchAndMergeUpdatesMatchedRowsAndCountsTheRest()
        {
            // Prices are held as TEXT so that the merged values can be compared exactly as
            // strings.
            string prices = _box.Database("prices.db", "CREATE TABLE Prices (Code TEXT, Price TEXT)", "INSERT INTO Prices VALUES ('B1', '0.10'), ('N1', '0.05')");
            string items = _box.Database("items.db", "CREATE TABLE Items (Sku TEXT, Cost TEXT, Note TEXT)",
                "INSERT INTO Items VALUES ('B1', NULL, 'n'), ('N1', '9', NULL), ('X9', NULL, NULL)");
            // Each Items row is matched on Sku against Prices.Code, and the matched Price is
            // copied into Cost.
            string job = _box.WriteJob("Merge", null,
                ("Items", 4, Source(items, "Items")),
                ("Prices", 4, Source(prices, "Prices")),
                ("Merge", 8, "<MergeSource>Items</MergeSource><MergeField>Sku</MergeField><MatchSource>Prices</MatchSource><MatchField>Code</MatchField>"
                    + "<Mapping><Field>Cost</Field><MergeField>Price</MergeField></Mapping>"));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // B1 gets 0.10, and N1's old Cost of 9 is overwritten with 0.05. X9 has no price row,
            // so its Cost stays NULL and shows as empty.
            Assert.Equal(new[] { "B1/0.10", "N1/0.05", "X9/" }, Sandbox.Query(items, "SELECT Sku, Cost FROM Items").Select(r => r["Sku"] + "/" + r["Cost"]));
            // Rows without a match are counted separately rather than failing the step.
            Assert.Contains("2 of 3 row(s) updated in Items (1 had no matching row)", result.Log);
        }

        [Fact]
        public void DelimitedFileAndNewestFileInAFolderFeedADatabaseWrite()
        {
            string target = Target();
            Directory.CreateDirectory(_box.PathOf("in"));
            // The older file is dated back one hour below, so the newer file in the same folder is
            // the newest.
            string older = _box.Write("in/old.idx", "r,Old,1\n");
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));
            _box.Write("in/new.idx", "r,New,2\nr,Newer,3\n");
            // Going by the expected rows, %1% takes the field after the leading "r" and %2% the
            // field after that. Origin has no mapping and stays empty.
            string mappings = Sandbox.Mapping("Name", "%1%") + Sandbox.Mapping("Qty", "%2%");
            // The first pair reads one named file. The second pair reads the newest file in the
            // "in" folder, which is found through %CONFIGFILEFOLDER% next to the job.
            string job = _box.WriteJob("Files", null,
                ("Source", 3, "<IndexFile>" + older + "</IndexFile><UseFolder>False</UseFolder>"),
                ("Write", 7, Write(target, "Copy", mappings)),
                ("Folder", 3, "<IndexFolder>%CONFIGFILEFOLDER%/in</IndexFolder><UseFolder>True</UseFolder>"),
                ("WriteFolder", 7, Write(target, "Copy", mappings).Replace("<DataSource>Source</DataSource>", "<DataSource>Folder</DataSource>")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // old.idx contributes Old, and only the newest file, new.idx, contributes New and
            // Newer.
            Assert.Equal(new[] { "Old/1/", "New/2/", "Newer/3/" }, Copied(target));
        }

        [Fact]
        public void HostTablesFeedADatabaseWriteAndServeLineItemsByKey()
        {
            // The tables use the names HostDataTable defines, which the TableName values in the
            // job below refer to.
            var documents = new HostDataTable { Name = HostDataTable.DocumentsTableName };
            documents.Columns.AddRange(new[] { "JalnoNixDocumentKey", "VENDOR_NAME", "INVOICE_RECEIPT_ID" });
            documents.AddRow(new[] { "d1", "Paper Co", "INV-7" });
            var lines = new HostDataTable { Name = HostDataTable.LineItemsTableName };
            lines.Columns.AddRange(new[] { "JalnoNixDocumentKey", "Description", "Price" });
            lines.AddRow(new[] { "d1", "Reams", "12" });
            lines.AddRow(new[] { "d2", "Toner", "40" });
            // The key "D1" differs from "d1" only in case, and d2 belongs to no document.
            lines.AddRow(new[] { "D1", "Staples", "3" });
            string target = _box.Database("target.db", "CREATE TABLE Docs (Vendor TEXT, Number TEXT)");
            // Desktop is passed to WriteJob with the job. The Bill step pulls each document's line
            // items from the Lines step, matching the two key columns.
            string job = _box.WriteJob("Host", "Desktop",
                ("Documents", 10, "<TableName>Documents</TableName>"),
                ("Lines", 10, "<TableName>LineItems</TableName>"),
                ("Write", 7, "<DataSource>Documents</DataSource><ConnectionString>" + target + "</ConnectionString><DestTable>Docs</DestTable>"
                    + Sandbox.Mapping("Vendor", "%VENDOR_NAME%") + Sandbox.Mapping("Number", "%INVOICE_RECEIPT_ID%")),
                ("Bill", 6, "<DataSource>Documents</DataSource><RequestType>Bill</RequestType><UseLineItemDatabase>True</UseLineItemDatabase>"
                    + "<LineItemDataSource>Lines</LineItemDataSource><MainMatchField>JalnoNixDocumentKey</MainMatchField><LineItemMatchField>JalnoNixDocumentKey</LineItemMatchField>"
                    + Sandbox.Mapping("/BillAddRq/BillAdd/VendorRef/FullName", "%VENDOR_NAME%") + Sandbox.Mapping("/BillAddRq/BillAdd/ItemLineAdd", "Use This Tag For Line Items")
                    + Sandbox.Mapping("/BillAddRq/BillAdd/ItemLineAdd/Desc", "%LineItem-Description%") + Sandbox.Mapping("/BillAddRq/BillAdd/ItemLineAdd/Amount", "%LineItem-Price%")));
            // Registers a company file in the sandbox and turns the QuickBooks feature on, so the
            // Bill request has somewhere to land.
            QuickBooksInstall.Register(_box.PathOf("company.xml"), "Books");
            Sandbox.SetQuickBooksFeature(true);
            WorkflowRuntime.Initialize(new WorkflowHostOptions { Interactive = false, VerifyLicense = () => true });
            try
            {
                // The host tables are handed to the run directly, and the Documents and Lines
                // steps read them by name.
                JobRunResult result = WorkflowHost.RunJob(job, null, null, new[] { documents, lines });

                Assert.True(result.Succeeded, string.Join("\n", result.Log));
                Assert.Equal("Paper Co/INV-7", Sandbox.Query(target, "SELECT * FROM Docs").Select(r => r["Vendor"] + "/" + r["Number"]).Single());
                var company = new System.Xml.XmlDocument();
                company.Load(_box.PathOf("company.xml"));
                // Reams and Staples both join d1, so the key match ignores case, while Toner (d2)
                // is left out. Amounts come back with two decimals.
                Assert.Equal(new[] { "Reams/12.00", "Staples/3.00" }, company.SelectNodes("//BillRet/ItemLineRet").Cast<System.Xml.XmlNode>()
                    .Select(l => l["Desc"].InnerText + "/" + l["Amount"].InnerText));
            }
            finally
            {
                // Undoes the runtime, feature and install setup even when an assertion fails, so
                // later tests start from a clean state.
                WorkflowRuntime.Reset();
                Sandbox.SetQuickBooksFeature(false);
                QuickBooksInstall.Unregister();
            }
        }

        [Fact]
        public void RowsWithNoMappedValueAreNotWrittenAndNothingIsMarked()
        {
            // The second row has NULL in both mapped columns.
            string source = _box.Database("source.db", "CREATE TABLE Items (Name TEXT, Qty INTEGER, Done INTEGER)",
                "INSERT INTO Items VALUES ('Bolt', 3, 0), (NULL, NULL, 0)");
            string target = Target();
            // These mappings have no constant Origin, so an all-NULL row gives nothing to write.
            string job = _box.WriteJob("Partial", null, ("Source", 4, Source(source, "Items")),
                ("Write", 7, Write(target, "Copy", Sandbox.Mapping("Name", "%Name%") + Sandbox.Mapping("Qty", "%Qty%")
                    + "<ProcessType>1</ProcessType><ProgressField>Done</ProgressField><ProgressFieldType>3</ProgressFieldType><UnprocessedValue>0</UnprocessedValue><ProcessedValue>1</ProcessedValue>")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // Only Bolt is written, and its Origin is empty.
            Assert.Equal(new[] { "Bolt/3/" }, Copied(target));
            // Even Bolt, which was written, stays Done 0. The job is expected to mark nothing when
            // a row is skipped.
            Assert.Equal(new[] { "0", "0" }, Sandbox.Query(source, "SELECT Done FROM Items").Select(r => r["Done"]));
            Assert.Contains("1 of 2 row(s) imported into Copy", result.Log);
        }

        [Fact]
        public void MarkingKeysOnTheRowAsReadWithItsNulls()
        {
            string source = _box.Database("source.db", "CREATE TABLE Items (Name TEXT, Note TEXT, Done INTEGER)",
                "INSERT INTO Items VALUES ('Bolt', NULL, 0), ('Nut', 'n', 0)");
            var log = new List<string>();
            // Builds the ODBC row source by hand and collects its log lines, to test marking on
            // its own.
            using (var rows = new OdbcDataRowSource(new DataFromOdbcSettings { ConnectionString = source, SelectString = "Items" }) { Log = log.Add })
            {
                // These options are the same ChangeValue options the jobs above set in XML.
                rows.InitSource(new DataSourceOptions { ProcessType = RecordProcessType.ChangeValue, ProgressField = "Done", ProgressFieldType = 3, UnprocessedValue = "0", ProcessedValue = "1" });
                Assert.True(rows.MoveNext());
                var bolt = rows.CurrentRow;
                Assert.True(rows.MoveNext());
                var nut = rows.CurrentRow;
                // Changes Nut after it was read, so the row as read no longer matches the row in
                // the table.
                _box.Database("source.db", "UPDATE Items SET Note = 'changed' WHERE Name = 'Nut'");

                // Bolt's Note is NULL and still matches, so a NULL column must be matched as NULL
                // when marking.
                rows.MarkProcessed(bolt, true);
                rows.MarkProcessed(nut, true);
            }

            // Bolt is marked 1. Nut is left at 0, and the log reports that its update matched no
            // rows.
            Assert.Equal(new[] { "Bolt/1", "Nut/0" }, Sandbox.Query(source, "SELECT Name, Done FROM Items").Select(r => r["Name"] + "/" + r["Done"]));
            Assert.Contains(log, l => l.Contains("matched no rows"));
        }

        [Fact]
        public void AnEmptyFinalLineIsNotARow()
        {
            // The file holds two data lines and one empty line between them, followed by an empty
            // line at the end.
            string file = _box.Write("rows.idx", "r,1\n\nr,2\n\n");
            using (var rows = new IdxDataRowSource(new DataFromIdxSettings { IndexFile = file, UseFolder = false }))
            {
                rows.InitSource(null);
                int count = 0;
                while (rows.MoveNext()) count++;
                // The middle empty line counts as a row, but the final empty line does not: 2 + 1
                // = 3.
                Assert.Equal(3, count);
            }
        }
    }
}

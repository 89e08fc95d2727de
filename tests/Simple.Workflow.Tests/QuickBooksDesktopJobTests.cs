/*
 * Runs desktop workflow jobs end to end against a company XML file registered through
 * QuickBooksInstall, then reloads that file to check what the jobs stored. The constructor
 * registers the file inside a fresh Sandbox and switches the QuickBooks Integration feature on.
 * Dispose undoes both, so a test that unregisters or disables part-way still leaves the machine
 * settings cleared. Jobs are built with Sandbox.WriteJob from named steps and their TypeData, run
 * with JobRunner.Run, and judged by the run's log lines and the company file's contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using QuickBooksDesktop;
using Simple.Workflow.Engine;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Menu;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>Desktop jobs run from their job files against the QuickBooks Desktop stand-in.</summary>
    public class QuickBooksDesktopJobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// folder and no files carry over.
        /// </summary>
        private readonly Sandbox _box = new Sandbox();
        /// <summary>
        /// Path handed to QuickBooksInstall.Register; Company() reloads it from disk after a run so
        /// assertions see what the job wrote.
        /// </summary>
        private readonly string _company;

        public QuickBooksDesktopJobTests()
        {
            _company = _box.PathOf("company.xml");
            QuickBooksInstall.Register(_company, "Stand-in Books Ltd");
            // One test turns the feature off again to show a job stopped before its first step.
            Sandbox.SetQuickBooksFeature(true);
        }

        public void Dispose()
        {
            // Also reached after OpeningWithoutARegisteredSdkSaysWhatIsMissing has already
            // unregistered, so in that case this is a second call.
            QuickBooksInstall.Unregister();
            Sandbox.SetQuickBooksFeature(false);
            _box.Dispose();
        }

        /// <summary>
        /// Loads a new XmlDocument on every call, so each assertion reads the file as it stands on
        /// disk.
        /// </summary>
        private XmlDocument Company()
        {
            var document = new XmlDocument();
            document.Load(_company);
            return document;
        }


        [Fact]
        public void AddsOneCustomerPerRowAndLogsARejectedRowWithoutCountingIt()
        {
            // The middle row has an empty first field, the value mapped to the customer Name. That
            // row is expected to log an Error(3000) line and be left out of the count, giving 2 of
            // 3 rows.
            string rows = _box.Write("customers.idx", "r,Alice Smith,Acme\nr,,Nameless Co\nr,Bob Jones,Bolt Inc\n");
            // Fields are numbered from 1. For "r,Alice Smith,Acme", %1% is "Alice Smith" and %2%
            // is "Acme", so the leading "r" is not a mapped field.
            string job = _box.WriteJob("Customers", "Desktop",
                ("Rows", 3, "<IndexFile>" + rows + "</IndexFile><UseFolder>False</UseFolder>"),
                ("Add", 6, "<DataSource>Rows</DataSource><RequestType>Customer</RequestType>"
                    + Sandbox.Mapping("/CustomerAddRq/CustomerAdd/Name", "%1%") + Sandbox.Mapping("/CustomerAddRq/CustomerAdd/CompanyName", "%2%")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            // Customers must be stored in row order, and the rejected row adds nothing.
            Assert.Equal(new[] { "Alice Smith", "Bob Jones" },
                Company().SelectNodes("//CustomerRet/Name").Cast<XmlNode>().Select(n => n.InnerText));
            // The request XML is logged before it is sent, and each accepted row logs its name
            // with the status line.
            Assert.Contains(result.Log, l => l.StartsWith("Sent to QuickBooks:") && l.Contains("<Name>Alice Smith</Name>"));
            Assert.Contains("Alice Smith:Info(0): Status OK", result.Log);
            Assert.Contains(result.Log, l => l.StartsWith("Error(3000):"));
            Assert.Contains("2 record(s) processed by step \"Add\".", result.Log);
        }

        [Fact]
        public void EachInvoiceHoldsOneLinePerMatchingLineItemRow()
        {
            // The INV1 lines are split around an INV2 row, so matching must collect every line row
            // whose InvoiceNo equals the header's field 1, not only a contiguous run.
            string lines = _box.Database("lines.db",
                "CREATE TABLE Lines (InvoiceNo TEXT, Item TEXT, Amount TEXT)",
                "INSERT INTO Lines VALUES ('INV1', 'Bolts', '10.5'), ('INV2', 'Nuts', '3'), ('INV1', 'Washers', '2')");
            string headers = _box.Write("invoices.idx", "r,INV1,Alice Smith\nr,INV2,Bob Jones\n");
            string job = _box.WriteJob("Invoices", "Desktop",
                ("Headers", 3, "<IndexFile>" + headers + "</IndexFile><UseFolder>False</UseFolder>"),
                ("Lines", 4, "<ConnectionString>" + lines + "</ConnectionString><SelectString>Lines</SelectString>"),
                ("Add", 6, "<DataSource>Headers</DataSource><RequestType>Invoice</RequestType><UseLineItemDatabase>True</UseLineItemDatabase>"
                    + "<LineItemDataSource>Lines</LineItemDataSource><MainMatchField>1</MainMatchField><LineItemMatchField>InvoiceNo</LineItemMatchField>"
                    + Sandbox.Mapping("/InvoiceAddRq/InvoiceAdd/CustomerRef/FullName", "%2%") + Sandbox.Mapping("/InvoiceAddRq/InvoiceAdd/RefNumber", "%1%")
                    + Sandbox.Mapping("/InvoiceAddRq/InvoiceAdd/InvoiceLineAdd", "Use This Tag For Line Items")
                    + Sandbox.Mapping("/InvoiceAddRq/InvoiceAdd/InvoiceLineAdd/ItemRef/FullName", "%LineItem-Item%")
                    + Sandbox.Mapping("/InvoiceAddRq/InvoiceAdd/InvoiceLineAdd/Amount", "%LineItem-Amount%")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            XmlNode first = Company().SelectSingleNode("//InvoiceRet[RefNumber='INV1']");
            // Amounts come back with two decimals ("10.5" as 10.50, "2" as 2.00), and the lines
            // keep the table's order.
            Assert.Equal(new[] { "Bolts:10.50", "Washers:2.00" },
                first.SelectNodes("InvoiceLineRet").Cast<XmlNode>().Select(l => l["ItemRef"]["FullName"].InnerText + ":" + l["Amount"].InnerText));
            // INV2 gets exactly its one line, so lines of one invoice do not leak into another.
            Assert.Single(Company().SelectNodes("//InvoiceRet[RefNumber='INV2']/InvoiceLineRet"));
        }

        [Fact]
        public void QueryStepRowsAreTheCompanysRecords()
        {
            // A first job seeds two customers. Its result is not checked here; the later
            // assertions fail if it added nothing.
            JobRunner.Run(_box.WriteJob("Seed", "Desktop",
                ("Rows", 3, "<IndexFile>" + _box.Write("c.idx", "r,Carol\nr,Dan\n") + "</IndexFile><UseFolder>False</UseFolder>"),
                ("Add", 6, "<DataSource>Rows</DataSource><RequestType>Customer</RequestType>" + Sandbox.Mapping("/CustomerAddRq/CustomerAdd/Name", "%1%"))));
            string names = _box.Database("names.db", "CREATE TABLE Names (Name TEXT, Id TEXT)");
            // The query step has no DataSource. Its rows are the company's Customer records,
            // mapped by element name, such as %Name% and %ListID%.
            string job = _box.WriteJob("Copy", "Desktop",
                ("Customers", 5, "<RequestType>Customer</RequestType>"),
                ("Write", 7, "<DataSource>Customers</DataSource><ConnectionString>" + names + "</ConnectionString><DestTable>Names</DestTable>"
                    + Sandbox.Mapping("Name", "%Name%") + Sandbox.Mapping("Id", "%ListID%")));

            JobRunResult result = JobRunner.Run(job);

            Assert.True(result.Succeeded, string.Join("\n", result.Log));
            var rows = Sandbox.Query(names, "SELECT * FROM Names");
            Assert.Equal(new[] { "Carol", "Dan" }, rows.Select(r => r["Name"]));
            // A literal "%ListID%" would mean the field went unresolved, so each row must hold a
            // real value.
            Assert.All(rows, r => Assert.NotEqual("%ListID%", r["Id"]));
        }

        [Fact]
        public void CompanyNameComesFromTheOpenCompanyFile()
        {
            // The name is read from the registered company file both by the static helper and by
            // the target that RunContext creates.
            Assert.Equal("Stand-in Books Ltd", QbCompanyInfo.GetCurrentCompanyName());
            using (var context = new RunContext(new Job.WorkflowProcedure(), string.Empty, null))
                Assert.Equal("Stand-in Books Ltd", context.QbTarget.GetCompanyName());
        }

        [Fact]
        public void FileMenuListsTheNamedJobsThenTheFixedItemsAndIsRemoved()
        {
            var list = new WorkflowJobList();
            list.Procedures.Add(new WorkflowJobEntry { Name = "Nightly invoices", FileName = "a.siw" });
            list.Procedures.Add(new WorkflowJobEntry { Name = "", FileName = "b.siw" });
            // Of three entries, the one with an empty name gets no menu item and the 60-character
            // name is cut to 50 characters. That leaves MenuItemCount at 2, with the three fixed
            // tags following.
            list.Procedures.Add(new WorkflowJobEntry { Name = new string('x', 60), FileName = "c.siw" });

            MenuSubscriptionResult added = QbMenuSubscription.Add(list);

            Assert.True(added.Succeeded, added.StatusMessage);
            Assert.Equal(2, added.MenuItemCount);
            Assert.Equal(new[] { "Nightly invoices", new string('x', 50), QbMenuSubscription.EditProceduresTag, QbMenuSubscription.ManualTag, QbMenuSubscription.ActivateLicenseTag },
                Company().SelectNodes("//Subscription/MenuItem/@EventTag").Cast<XmlNode>().Select(n => n.Value));

            // Remove deletes the Subscription element; a second Remove finds nothing and reports
            // failure.
            Assert.True(QbMenuSubscription.Remove().Succeeded);
            Assert.Null(Company().SelectSingleNode("//Subscription"));
            Assert.False(QbMenuSubscription.Remove().Succeeded);
        }

        [Fact]
        public void WithoutTheFeatureAJobWithQuickBooksStepsStopsBeforeAnyStep()
        {
            // Turns off the feature the constructor enabled. The whole job is checked before any
            // step runs, so not even the Rows step logs "Performing step".
            Sandbox.SetQuickBooksFeature(false);
            string job = _box.WriteJob("Blocked", "Desktop",
                ("Rows", 3, "<IndexFile>none.idx</IndexFile><UseFolder>False</UseFolder>"),
                ("Send customers", 6, "<DataSource>Rows</DataSource><RequestType>Customer</RequestType>"));

            JobRunResult result = JobRunner.Run(job);

            Assert.False(result.Succeeded);
            // The error quotes each step that needs QuickBooks.
            Assert.Contains("The step(s) that need it: \"Send customers\".", result.Error.Message);
            Assert.DoesNotContain(result.Log, l => l.StartsWith("Performing step"));
        }

        [Fact]
        public void OpeningWithoutARegisteredSdkSaysWhatIsMissing()
        {
            QuickBooksInstall.Unregister();

            // With no registration, Open throws QbSdkMissingException whose message is exactly the
            // text QbSdkCheck.Describe() returns.
            var missing = Assert.Throws<QbSdkMissingException>(() => QbConnection.Open());

            Assert.Equal(QbSdkCheck.Describe(), missing.Message);
            Assert.Contains("does not appear to be installed", missing.Message);
        }
    }
}

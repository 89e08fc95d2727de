/*
 * Checks the request cleaner, the prolog builder and the response parser. Cleaned wraps a fragment
 * in a request envelope, runs QbxmlCleaner.CleanUp over the text and returns the messages element,
 * so each test can look at what the cleaner kept, removed or rewrote.
 */
using System.Globalization;
using System.Threading;
using System.Xml;
using Simple.Workflow.Engine.Qbxml;
using Xunit;

namespace Simple.Workflow.Tests
{
    /// <summary>The rules a QBXML request and response pass through.</summary>
    public class QbxmlRulesTests
    {
        private static XmlNode Cleaned(string add)
        {
            var document = new XmlDocument();
            // The onError attribute gives the messages element an attribute, so it still has
            // content once a request is pruned away.
            document.LoadXml(QbxmlCleaner.CleanUp("<QBXML><QBXMLMsgsRq onError=\"stopOnError\">" + add + "</QBXMLMsgsRq></QBXML>"));
            return document.SelectSingleNode("//QBXMLMsgsRq");
        }

        [Fact]
        public void CleanerPrunesEmptyElementsAndNormalisesTypedValues()
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            // Fixing the culture makes the date and number parsing predictable; the finally block
            // restores the previous culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                XmlNode request = Cleaned("<InvoiceAddRq><InvoiceAdd><CustomerRef><ListID /><FullName>Acme</FullName></CustomerRef>"
                    + "<TxnDate>12/31/2026</TxnDate><RefNumber>ABCDEFGHIJKLMN</RefNumber><BillAddress><Addr1 /><City></City></BillAddress>"
                    + "<InvoiceLineAdd><Amount>1234.5</Amount><Desc>%Unmapped%</Desc></InvoiceLineAdd></InvoiceAdd></InvoiceAddRq>");

                // An empty ListID is removed, and BillAddress goes too because all of its children
                // were empty.
                Assert.Null(request.SelectSingleNode("//ListID"));
                Assert.Null(request.SelectSingleNode("//BillAddress"));
                // A US-style date is rewritten in year-month-day form.
                Assert.Equal("2026-12-31", request.SelectSingleNode("//TxnDate").InnerText);
                // The 14-character RefNumber is cut to its first 11 characters.
                Assert.Equal("ABCDEFGHIJK", request.SelectSingleNode("//RefNumber").InnerText);
                // The amount is written with two decimal places.
                Assert.Equal("1234.50", request.SelectSingleNode("//Amount").InnerText);
                // A token that was never replaced is left as it is.
                Assert.Equal("%Unmapped%", request.SelectSingleNode("//Desc").InnerText);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void AnAddThatEmptiesOutIsRemovedButABareQueryIsKept()
        {
            // Removing the empty Name empties CustomerAdd, and then the whole add request is
            // removed.
            Assert.False(Cleaned("<CustomerAddRq><CustomerAdd><Name /></CustomerAdd></CustomerAddRq>").HasChildNodes);

            var document = new XmlDocument();
            // With preserveRoot, the query request stays even though its only child, the empty
            // ListID, is removed.
            document.LoadXml(QbxmlCleaner.CleanUp("<QBXML><QBXMLMsgsRq><CustomerQueryRq><ListID /></CustomerQueryRq></QBXMLMsgsRq></QBXML>", preserveRoot: true));
            Assert.NotNull(document.SelectSingleNode("//CustomerQueryRq"));
            Assert.Null(document.SelectSingleNode("//ListID"));
        }

        [Fact]
        public void PrologIsShortFromVersionTwoAndADoctypeBelow()
        {
            // Version 13.0 gets a qbxml processing instruction, while 1.1 gets a DOCTYPE directly
            // in front of the root, with no line break between them.
            Assert.Equal("<?xml version=\"1.0\"?>\r\n<?qbxml version=\"13.0\"?>\r\n<QBXML />", QbxmlProlog.AddProlog("13.0", "<QBXML />"));
            Assert.Equal("<?xml version=\"1.0\"?>\r\n<!DOCTYPE QBXML PUBLIC '-//INTUIT//DTD QBXML QBD 1.1//EN' 'http://developer.intuit.com'><QBXML />",
                QbxmlProlog.AddProlog("1.1", "<QBXML />"));
        }

        [Fact]
        public void ResponseLineNamesTheRecordByRefNumberAndName()
        {
            // The invoice line is identified by its RefNumber and the customer line by its Name,
            // each formatted as the identifier, then severity(code), then the message.
            QbResponseInfo invoice = QbResponseLog.Parse("<QBXML><QBXMLMsgsRs><InvoiceAddRs statusCode=\"0\" statusSeverity=\"Info\" statusMessage=\"Status OK\">"
                + "<InvoiceRet><RefNumber>1001</RefNumber><CustomerRef><FullName>Acme</FullName></CustomerRef></InvoiceRet></InvoiceAddRs></QBXMLMsgsRs></QBXML>");
            QbResponseInfo customer = QbResponseLog.Parse("<QBXML><QBXMLMsgsRs><CustomerAddRs statusCode=\"3100\" statusSeverity=\"Error\" statusMessage=\"In use\">"
                + "<CustomerRet><Name>Acme</Name></CustomerRet></CustomerAddRs></QBXMLMsgsRs></QBXML>");

            // Status code 0 with Info severity counts as success; 3100 with Error severity does
            // not.
            Assert.True(invoice.Succeeded);
            Assert.Equal("1001:Info(0): Status OK", invoice.FormatLogLine());
            Assert.False(customer.Succeeded);
            Assert.Equal("Acme:Error(3100): In use", customer.FormatLogLine());
        }
    }
}

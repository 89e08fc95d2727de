using System;
using System.Collections.Generic;
using System.Globalization;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// The column sets used for captured invoice data: the header fields and the line-item columns.
    /// </summary>
    public static class InvoiceCapture
    {
        /// <summary>
        /// The field name of the line-item table.
        /// </summary>
        public const string LineTableField = "LINETABLE";

        /// <summary>
        /// A row is a line item when it has exactly the line-item column count and its first
        /// column is an integer.
        /// </summary>
        public static bool LooksLikeLineItems(string[] firstRow)
        {
            // Exactly six columns are required; for example { "1", "A12", "Bolt", "2", "0.50",
            // "1.00" } qualifies.
            if (firstRow == null || firstRow.Length != LineItemColumns.Length)
                return false;

            int lineNumber;
            // Surrounding whitespace is ignored, so " 3 " counts as a line number.
            return int.TryParse((firstRow[0] ?? string.Empty).Trim(), out lineNumber);
        }

        /// <summary>
        /// Column names for a capture table: the line-item columns when the first row looks like
        /// a line item, otherwise Column1..ColumnN for the row's width.
        /// </summary>
        public static List<string> ColumnNamesFor(string[] firstRow)
        {
            var names = new List<string>();
            if (LooksLikeLineItems(firstRow))
            {
                names.AddRange(LineItemColumns);
                return names;
            }

            // A null row yields an empty column list.
            int width = firstRow == null ? 0 : firstRow.Length;
            for (int i = 0; i < width; i++)
                names.Add("Column" + (i + 1).ToString(CultureInfo.InvariantCulture));
            return names;
        }

        /// <summary>
        /// The invoice header fields.
        /// </summary>
        public static readonly string[] HeaderFields =
        {
            "VENDOR_NAME", "INVOICE_RECEIPT_ID", "INVOICE_RECEIPT_DATE",
            "DUE_DATE", "PO_NUMBER", "SUBTOTAL", "TAX", "TOTAL", "AMOUNT_DUE", "ADDRESS"
        };

        /// <summary>
        /// The line-item columns, in column order.
        /// </summary>
        public static readonly string[] LineItemColumns =
        {
            "Id", "ProductCode", "Description", "Quantity", "UnitPrice", "Price"
        };
    }
}

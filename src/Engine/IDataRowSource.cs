using System;
using System.Collections.Generic;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// A forward-only source of data rows.
    /// Values are keyed by field name and every value is a string.
    /// </summary>
    public interface IDataRowSource : IDisposable
    {
        /// <summary>
        /// Must be called before MoveNext; CurrentRow is meaningful only after MoveNext returns
        /// true.
        /// </summary>
        void InitSource(DataSourceOptions options);
        bool MoveNext();
        IReadOnlyDictionary<string, string> CurrentRow { get; }
        /// <summary>
        /// Takes the row back so a source can record progress per row, for example by writing a
        /// processed value.
        /// </summary>
        void MarkProcessed(IReadOnlyDictionary<string, string> row, bool succeeded);
    }

    /// <summary>
    /// Returns line items associated with a given main-record match.
    /// </summary>
    public interface ILineItemSource
    {
        /// <summary>
        /// Returns the rows whose matchField equals matchValue.
        /// </summary>
        List<IReadOnlyDictionary<string, string>> GetLineItems(string matchField, string matchValue);
    }

    /// <summary>
    /// The QuickBooks side of the pipeline.
    /// </summary>
    public interface IQuickBooksTarget : IDisposable
    {
        string GetCompanyName();
        QbAddOutcome AddRecord(
            string recordType,
            List<XPathFieldMapping> mappings,
            IReadOnlyDictionary<string, string> row,
            List<IReadOnlyDictionary<string, string>> lineItems);
        List<IReadOnlyDictionary<string, string>> Query(string recordType);
    }
}

/*
 * Sends one add request to the target for every row a data source yields, optionally attaching
 * line items that a second source matches to the row. The sources are resolved first and
 * initialised with the step's progress options, then each row goes through MoveNext/CurrentRow,
 * AddRecord, logging, and then marking or cursor advance. The progress cursor is written into
 * settings.CurrentProgress in memory and persisted through context.SaveProcedure in the finally
 * block, only when it moved.
 */
using System;
using System.Collections.Generic;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine.Steps
{
    /// <summary>
    /// Sends one QuickBooks *AddRq transaction for every row of the step's data source.
    /// </summary>
    public static class AddRqRunner
    {
        /// <summary>
        /// Throws InvalidOperationException before any row is read when line items are enabled but
        /// their source cannot supply them; an exception from the source or AddRecord leaves the
        /// loop and propagates after the cursor is saved.
        /// </summary>
        public static void Run(WorkflowStep step, AddRqSettings settings, RunContext context)
        {
            IDataRowSource source = context.GetDataSource(settings.DataSource);

            ILineItemSource lineItemSource = null;
            if (settings.UseLineItemDb)
            {
                // A source that does not implement ILineItemSource comes back null from this cast
                // and is rejected below instead of sending transactions without their line items.
                lineItemSource = context.GetDataSource(settings.LineItemDataSource) as ILineItemSource;
                if (lineItemSource == null)
                {
                    throw new InvalidOperationException(
                        $"Step \"{step.StepName}\": line-item data source \"{settings.LineItemDataSource}\" does not support line items (only a database step can).");
                }
            }

            IQuickBooksTarget qb = context.QbTarget;

            // The options are handed over before the first MoveNext; each source decides how to
            // use them, and the host source in this document ignores them.
            source.InitSource(new DataSourceOptions
            {
                ProcessType = settings.ProcessType,
                ProgressField = settings.ProgressField,
                ProgressFieldType = settings.ProgressFieldType,
                CurrentProgress = settings.CurrentProgress,
                UnprocessedValue = settings.UnprocessedValue,
                ProcessedValue = settings.ProcessedValue,
            });

            // Counts only accepted sends; rejected rows are still logged, marked and past the
            // cursor.
            int sent = 0;
            bool progressAdvanced = false;
            // Stays true once set, so the unresolved-token warning appears at most once per run;
            // until then every payload is checked.
            bool warnedAboutUnknownTokens = false;

            try
            {
                while (source.MoveNext())
                {
                    IReadOnlyDictionary<string, string> row = source.CurrentRow;

                    List<IReadOnlyDictionary<string, string>> lineItems = null;
                    if (lineItemSource != null)
                    {
                        // A row without the match column yields a null value, looked up as the
                        // empty string; with the host source that matches line rows whose key
                        // column is empty.
                        row.TryGetValue(settings.MainMatchField, out string matchValue);
                        lineItems = lineItemSource.GetLineItems(settings.LineItemMatchField, matchValue ?? string.Empty);
                    }

                    QbAddOutcome outcome = qb.AddRecord(settings.AddType, settings.Mappings, row, lineItems);

                    if (!warnedAboutUnknownTokens)
                    {
                        warnedAboutUnknownTokens = WarnAboutUnresolvedTokens(outcome.SentPayload, step, context);
                    }

                    context.Log("Sent to QuickBooks:\r\n" + outcome.SentPayload);
                    context.Log(outcome.Message);

                    // A failed send is marked as well; the source receives the outcome.
                    if (settings.ProcessType == RecordProcessType.ChangeValue)
                    {
                        // Rejected rows are marked too, with succeeded false.
                        source.MarkProcessed(row, outcome.Succeeded);
                    }

                    // The cursor advances past any row that was consumed — including one the
                    // QuickBooks response rejected.
                    if (settings.ProcessType == RecordProcessType.TrackProgressByValue
                        && row.TryGetValue(settings.ProgressField, out string progressValue))
                    {
                        // Example: rows carrying progress values 101, 102, 103 leave
                        // CurrentProgress at 103; a row without the progress column keeps the
                        // previous value.
                        settings.CurrentProgress = progressValue;
                        progressAdvanced = true;
                    }

                    if (outcome.Succeeded)
                    {
                        sent++;
                    }
                }

                // Reached only when the loop ends normally.
                context.Log($"{sent} record(s) processed by step \"{step.StepName}\".");
            }
            finally
            {
                // Persist the advanced cursor even when a send faulted mid-loop, so the rows
                // sent before the fault are not sent again on the next run. The step's own
                // exception keeps propagating out of Run.
                if (progressAdvanced)
                {
                    try
                    {
                        // A failed save is logged instead of thrown, so it never replaces the
                        // exception already propagating from the loop.
                        context.SaveProcedure();
                    }
                    catch (Exception saveEx)
                    {
                        context.Log($"Could not save the progress cursor to {context.JobFilePath}: {saveEx.Message} - records already sent will be sent again on the next run.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when at least one unresolved token was found, which switches the check
        /// off for later rows.
        /// </summary>
        private static bool WarnAboutUnresolvedTokens(string payload, WorkflowStep step, RunContext context)
        {
            List<string> unresolved = TokenSubstitution.FindUnresolvedTokens(payload);
            if (unresolved.Count == 0)
            {
                return false;
            }

            context.Log(
                $"Warning: step \"{step.StepName}\" maps token(s) the data source has no column for: {string.Join(", ", unresolved)}. The placeholder text will be sent to QuickBooks as the field value.");
            return true;
        }
    }
}

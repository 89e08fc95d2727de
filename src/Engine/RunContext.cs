using System;
using System.Collections.Generic;
using Simple.Workflow.Engine.Qbxml;
using Simple.Workflow.Job;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// Shared state for one run: the parsed procedure, where messages go, and lazily opened
    /// resources (the QuickBooks session and each data source).
    /// </summary>
    public sealed class RunContext : IDisposable
    {
        private QbConnection _qbConnection;
        private IQuickBooksTarget _qbTarget;
        /// <summary>
        /// Step names match ignoring case; a later step with the same name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, WorkflowStep> _stepsByName =
            new Dictionary<string, WorkflowStep>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by step name, ignoring case, so each data source is opened once per run whatever
        /// case callers use.
        /// </summary>
        private readonly Dictionary<string, IDataRowSource> _openSources =
            new Dictionary<string, IDataRowSource>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Index of the step currently being processed. -1 outside a job run.
        /// </summary>
        public int CurrentStepIndex { get; internal set; } = -1;

        /// <summary>Substitution tokens applied to resolved paths.</summary>
        public Dictionary<string, string> QbContextTokens { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Tables available to host data sources, looked up by name.</summary>
        public List<HostDataTable> HostTables { get; } = new List<HostDataTable>();

        public RunContext(WorkflowProcedure procedure, string jobFilePath, Action<string> log)
        {
            Procedure = procedure ?? throw new ArgumentNullException(nameof(procedure));
            JobFilePath = jobFilePath ?? string.Empty;
            Log = log ?? (_ => { });

            // Steps with an empty name cannot be found by FindStep or used as data sources.
            foreach (WorkflowStep step in procedure.Steps)
            {
                if (!string.IsNullOrEmpty(step.StepName))
                    _stepsByName[step.StepName] = step;
            }
        }

        public WorkflowProcedure Procedure { get; }

        /// <summary>
        /// Absolute path of the .siw job file. Relative paths in steps resolve against this
        /// file's directory.
        /// </summary>
        public string JobFilePath { get; }

        /// <summary>
        /// Optional callback that persists the procedure. When it is not set,
        /// <see cref="SaveProcedure"/> writes the procedure to <see cref="JobFilePath"/>.
        /// </summary>
        public Action<WorkflowProcedure> PersistProcedure { get; set; }

        public void SaveProcedure()
        {
            // The callback, when set, replaces writing to the job file entirely.
            if (PersistProcedure != null)
            {
                PersistProcedure(Procedure);
                return;
            }

            // Without a job path and without a callback, saving does nothing.
            if (string.IsNullOrEmpty(JobFilePath))
                return;

            WorkflowProcedureFile.Save(Procedure, JobFilePath);
        }

        public Action<string> Log { get; }

        /// <summary>
        /// True when at least one step that is not a data source lies after the step currently
        /// being executed.
        /// </summary>
        public bool HasMoreStepsAfterCurrent
        {
            get
            {
                if (CurrentStepIndex < 0)
                    return false;

                // Data source steps are skipped because the runner does nothing for them; only
                // steps that do work count.
                for (int i = CurrentStepIndex + 1; i < Procedure.Steps.Count; i++)
                {
                    if (!StepKinds.IsDataSource(Procedure.Steps[i].StepType))
                        return true;
                }

                return false;
            }
        }

        private HostDataTable FindHostTable(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return null;

            foreach (HostDataTable table in HostTables)
            {
                if (string.Equals(table.Name, name, StringComparison.OrdinalIgnoreCase))
                    return table;
            }

            return null;
        }

        /// <summary>
        /// The one QuickBooks session for this run, opened on first use.
        /// </summary>
        public QbConnection QbConnection
        {
            // Opened lazily so runs that never touch QuickBooks never start a session.
            get { return _qbConnection ?? (_qbConnection = QbConnection.Open()); }
        }

        /// <summary>
        /// The place this run adds records to and searches records in: the open Desktop company
        /// file for a Desktop job, or the connected QuickBooks Online company for an Online one.
        /// </summary>
        public IQuickBooksTarget QbTarget
        {
            get
            {
                if (_qbTarget == null)
                {
                    // The target kind is chosen once from the procedure's connection on first use;
                    // changing the connection later in the run has no effect.
                    _qbTarget = Procedure.Connection == QuickBooksConnection.Online
                        ? (IQuickBooksTarget)new Online.QboTarget(Online.QboCredentials.Load())
                        : new Qbxml.DesktopTarget(this);
                }

                return _qbTarget;
            }
        }

        /// <summary>
        /// Looks up a step by its case-insensitive name.
        /// </summary>
        public WorkflowStep FindStep(string stepName)
        {
            if (string.IsNullOrEmpty(stepName))
                throw new InvalidOperationException("A step name is required.");

            WorkflowStep step;
            if (!_stepsByName.TryGetValue(stepName, out step))
                throw new InvalidOperationException($"No step named \"{stepName}\" exists in this workflow job.");

            return step;
        }

        /// <summary>
        /// Builds and opens a data source the first time it is asked for, and reuses it afterwards.
        /// </summary>
        public IDataRowSource GetDataSource(string stepName)
        {
            IDataRowSource source;
            // The cached instance is returned even if a previous reader consumed it, so its
            // position state is shared across steps.
            if (_openSources.TryGetValue(stepName, out source))
                return source;

            WorkflowStep step = FindStep(stepName);
            IDataRowSource opened = CreateSource(step);
            _openSources[stepName] = opened;
            return opened;
        }

        private IDataRowSource CreateSource(WorkflowStep step)
        {
            switch (step.StepType)
            {
                case StepKind.DataFromIdx:
                    return new Steps.IdxDataRowSource(step.TypeDataAs<DataFromIdxSettings>(), JobFilePath);
                case StepKind.DataFromOdbc:
                    return new Steps.OdbcDataRowSource(step.TypeDataAs<DataFromOdbcSettings>(), JobFilePath) { Log = Log };
                case StepKind.DataFromQb:
                    return new Steps.QbDataRowSource(step.TypeDataAs<DataFromQbSettings>(), this);
                case StepKind.DataFromHost:
                {
                    DataFromHostSettings settings = step.TypeDataAs<DataFromHostSettings>();
                    // A missing table name or unknown table passes null to the host source.
                    return new Steps.HostDataRowSource(settings, FindHostTable(settings.TableName)) { Log = Log };
                }
                default:
                    throw new InvalidOperationException(
                        $"Step \"{step.StepName}\" (StepType={step.StepType}) is not a data source.");
            }
        }

        public void Dispose()
        {
            // Each close is wrapped separately so one failing source does not stop the others or
            // the QuickBooks teardown.
            foreach (IDataRowSource source in _openSources.Values)
            {
                try { source.Dispose(); }
                catch (Exception ex) { Log($"Error closing data source: {ex.Message}"); }
            }
            _openSources.Clear();

            // The target is closed before the connection; a Desktop target is built from this
            // context and may still use the session.
            if (_qbTarget != null)
            {
                try { _qbTarget.Dispose(); }
                catch (Exception ex) { Log($"Error closing the QuickBooks target: {ex.Message}"); }
                _qbTarget = null;
            }

            if (_qbConnection != null)
            {
                try { _qbConnection.Dispose(); }
                catch (Exception ex) { Log($"Error closing QuickBooks connection: {ex.Message}"); }
                _qbConnection = null;
            }
        }
    }
}

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;

using Simple.ControlLibrary;
using Simple.FileFunctions;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// The procedure being edited: its header fields and the ordered list of steps.
    /// </summary>
    public sealed class ProcedureViewModel : INotifyPropertyChanged
    {
        private StepViewModel _selectedStep;


        public ProcedureViewModel(WorkflowProcedure procedure, string filePath)
        {
            Procedure = procedure ?? throw new ArgumentNullException("procedure");
            FilePath = filePath ?? string.Empty;

            // Wrap each step in the view model that matches its type; unrecognized
            // types come through as UnknownStepViewModel so they round-trip unchanged.
            Steps = new ObservableCollection<StepViewModel>(
                procedure.Steps.Select(StepViewModel.For));

            // The first step starts selected; an empty procedure starts with no selection and
            // HasSelection false.
            SelectedStep = Steps.FirstOrDefault();
        }


        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// The wrapped file model. Edits made through the view model are written straight into this.
        /// </summary>
        public WorkflowProcedure Procedure { get; }

        /// <summary>
        /// Where this procedure is saved to.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The steps, in run order.
        /// </summary>
        public ObservableCollection<StepViewModel> Steps { get; }

        /// <summary>
        /// The step currently being edited.
        /// </summary>
        public StepViewModel SelectedStep
        {
            get { return _selectedStep; }
            set
            {
                if (_selectedStep == value)
                    return;

                _selectedStep = value;

                PropertyChanged.Notify(() => SelectedStep);
                // HasSelection is computed from the selection, so it must be announced alongside
                // it.
                PropertyChanged.Notify(() => HasSelection);
            }
        }

        /// <summary>
        /// True when a step is selected - drives whether its editor page is shown at all.
        /// </summary>
        public bool HasSelection
        {
            get { return _selectedStep != null; }
        }


        #region Header fields

        public string ProcedureName
        {
            get { return Procedure.ProcedureName; }
            set
            {
                if (Procedure.ProcedureName == value) return;
                Procedure.ProcedureName = value;
                PropertyChanged.Notify(() => ProcedureName);
            }
        }

        public string Description
        {
            get { return Procedure.Description; }
            set
            {
                if (Procedure.Description == value) return;
                Procedure.Description = value;
                PropertyChanged.Notify(() => Description);
            }
        }

        public bool ErrOnNoTxn
        {
            get { return Procedure.ErrOnNoTxn; }
            set
            {
                // These flags notify on every set, even when the value is unchanged.
                Procedure.ErrOnNoTxn = value;
                PropertyChanged.Notify(() => ErrOnNoTxn);
            }
        }

        public bool ShowLoggingWindow
        {
            get { return Procedure.ShowLoggingWindow; }
            set
            {
                Procedure.ShowLoggingWindow = value;
                PropertyChanged.Notify(() => ShowLoggingWindow);
            }
        }

        public bool LogCsv
        {
            get { return Procedure.LogCsv; }
            set
            {
                Procedure.LogCsv = value;
                PropertyChanged.Notify(() => LogCsv);
            }
        }

        public bool ErrOnInvalidType
        {
            get { return Procedure.ErrOnInvalidType; }
            set
            {
                Procedure.ErrOnInvalidType = value;
                PropertyChanged.Notify(() => ErrOnInvalidType);
            }
        }

        /// <summary>
        /// What a Data Source from the Calling Application step must hand through when this
        /// procedure is spent on one. Raw text, exactly as it is stored.
        /// </summary>
        public string ValidItemType
        {
            get { return Procedure.ValidItemType; }
            set
            {
                Procedure.ValidItemType = value;
                PropertyChanged.Notify(() => ValidItemType);
            }
        }

        public bool UsesOnline
        {
            get { return Procedure.Connection == QuickBooksConnection.Online; }
            set
            {
                // Online and Desktop are treated as the only two connections; setting UsesOnline
                // false always selects Desktop.
                var connection = value ? QuickBooksConnection.Online : QuickBooksConnection.Desktop;
                if (Procedure.Connection == connection)
                    return;

                Procedure.Connection = connection;
                PropertyChanged.Notify(() => UsesOnline);
                // The two booleans are views of one stored value, so both must be re-announced
                // together.
                PropertyChanged.Notify(() => UsesDesktop);
            }
        }

        public bool UsesDesktop
        {
            get { return Procedure.Connection == QuickBooksConnection.Desktop; }
            // Clearing UsesDesktop switches to Online.
            set { UsesOnline = !value; }
        }
        #endregion

        #region Step management

        /// <summary>
        /// The names of the steps whose output a later step can read - the data sources.
        /// </summary>
        /// <remarks>
        /// Match and Merge joins against an earlier step by name, so picking the step here is
        /// the one safe alternative to typing a name that must match exactly.
        /// </remarks>
        public string[] DataSourceStepNames
        {
            get
            {
                // The same kinds a run can open as a data source.
                return Steps
                    .Where(s => StepKinds.IsDataSource(s.Kind))
                    .Select(s => s.StepName)
                    .ToArray();
            }
        }

        /// <summary>
        /// Adds a step of the given kind at the end with sensible defaults and selects it.
        /// </summary>
        public void AddStep(StepKind kind)
        {
            // The default name is the picker caption, made unique among existing steps.
            var wrapped = new WorkflowStep
            {
                StepName = UniqueName(StepViewModel.DescribeKind(kind)),
                StepType = kind
            };

            // Seed TypeData with the settings object's defaults so the new step is
            // immediately editable and saves as something that can actually run.
            wrapped.ResolveTypeData();

            // The step goes into the file model and the view collection at the same end, keeping
            // both lists in the same order.
            Procedure.Steps.Add(wrapped);

            var view = StepViewModel.For(wrapped);
            Steps.Add(view);
            SelectedStep = view;

            NotifyStepsChanged();
        }

        private string UniqueName(string baseName)
        {
            var candidate = baseName;
            int suffix = 2;

            // The comparison ignores case, so "Run a Job" and "run a job" collide; a taken name
            // becomes "Run a Job 2", then "Run a Job 3".
            while (Steps.Any(s => string.Equals(s.StepName, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = baseName + " " + suffix;
                suffix++;
            }

            return candidate;
        }

        /// <summary>
        /// Removes the selected step and selects its successor (or predecessor).
        /// </summary>
        public ICommand RemoveStepCommand
        {
            get
            {
                return new SimpleCommand
                {
                    CanExecuteDelegate = _ => SelectedStep != null,
                    ExecuteDelegate = _ =>
                    {
                        var victim = SelectedStep;
                        if (victim == null) return;

                        // The index is taken before removal so the step now at that position, the
                        // old successor, can be selected.
                        int index = Steps.IndexOf(victim);

                        // Both lists drop the same step so their positions stay aligned for later
                        // moves.
                        Procedure.Steps.Remove(victim.Step);
                        Steps.Remove(victim);

                        // When the last row was removed, the index is clamped to select the new
                        // last row.
                        SelectedStep = Steps.Count == 0
                            ? null
                            : Steps[Math.Min(index, Steps.Count - 1)];

                        NotifyStepsChanged();
                    }
                };
            }
        }

        /// <summary>
        /// Moves the selected step one position earlier.
        /// </summary>
        public ICommand MoveStepUpCommand
        {
            get { return MoveCommand(-1); }
        }

        /// <summary>
        /// Moves the selected step one position later.
        /// </summary>
        public ICommand MoveStepDownCommand
        {
            get { return MoveCommand(+1); }
        }

        private ICommand MoveCommand(int delta)
        {
            return new SimpleCommand
            {
                CanExecuteDelegate = _ =>
                {
                    if (SelectedStep == null) return false;
                    int target = Steps.IndexOf(SelectedStep) + delta;
                    return target >= 0 && target < Steps.Count;
                },
                ExecuteDelegate = _ =>
                {
                    var step = SelectedStep;
                    int from = Steps.IndexOf(step);
                    int to = from + delta;

                    // Repeats the CanExecute bounds check, since Execute can be invoked without
                    // it.
                    if (to < 0 || to >= Steps.Count) return;

                    // Steps and Procedure.Steps share positions, so the same from/to indexes apply
                    // to both lists.
                    Steps.Move(from, to);
                    Procedure.Steps.RemoveAt(from);
                    Procedure.Steps.Insert(to, step.Step);
                    // Re-assigning the same step is a no-op through the equality check; it only
                    // keeps the selection on the moved row.
                    SelectedStep = step;

                    NotifyStepsChanged();
                }
            };
        }

        private void NotifyStepsChanged()
        {
            // DataSourceStepNames is computed, not stored - it has to be told its value may
            // have moved or it holds the list from before the edit, and every step-reference
            // ComboBox bound to it goes on offering a list that has changed underneath it.
            PropertyChanged.Notify(() => DataSourceStepNames);
        }
        #endregion

        /// <summary>
        /// The save the hosting tab wires in; the file save remains only as the unwired fallback.
        /// </summary>
        public Action SaveHandler { get; set; }

        public void Save()
        {
            // A wired handler replaces the file save entirely, so FilePath is not checked on that
            // path.
            if (SaveHandler != null)
            {
                SaveHandler();
                return;
            }

            if (string.IsNullOrEmpty(FilePath))
                throw new InvalidOperationException("This procedure has no file path yet.");

            WorkflowProcedureFile.Save(Procedure, FilePath);
        }

        /// <summary>
        /// Writes this procedure's own settings to the given file.
        /// </summary>
        /// <remarks>
        /// The file's own name is not asked for here - that is the save dialog that
        /// precedes this.
        /// </remarks>
        public void Export(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("A file path is required.", "path");

            // FilePath is left unchanged, so a later Save still writes to the original file.
            WorkflowProcedureFile.Save(Procedure, path);
        }


    }
}

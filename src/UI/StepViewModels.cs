using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

using Simple.ControlLibrary;
using Simple.FileFunctions;
using Simple.Workflow.Engine;
using Simple.Workflow.Job;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// The editing face of one step.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each step kind gets its own view model deriving from this one, so its settings
    /// read as their meanings - <c>step.Settings.ConfigPath</c> - instead of a
    /// position in an array.
    /// </para>
    /// <para>
    /// The view model only ever writes back into the wrapped <see cref="WorkflowStep"/>.
    /// The <c>TypeData</c> strings are the procedure's exchange format and must come out
    /// untouched.
    /// </para>
    /// </remarks>
    public abstract class StepViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The step kind's description, shown in the picker.
        /// </summary>
        public abstract string KindDescription { get; }

        protected StepViewModel(WorkflowStep step)
        {
            // Every view model wraps a real step; the settings and summary getters all read
            // through Step without null checks.
            Step = step ?? throw new ArgumentNullException("step");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public WorkflowStep Step { get; }

        /// <summary>
        /// The job's name for this step. It is referenced by name from later steps, so a
        /// rename also re-announces the summary.
        /// </summary>
        public string StepName
        {
            get { return Step.StepName; }
            set
            {
                if (Step.StepName == value)
                    return;

                Step.StepName = value;
                // The summary is raised too because subclasses may compute it from the step.
                PropertyChanged.Notify(() => StepName);
                PropertyChanged.Notify(() => Summary);
            }
        }

        public StepKind Kind
        {
            get { return Step.StepType; }
        }

        /// <summary>
        /// The one-line account of what the step does when it runs.
        /// </summary>
        public virtual string Summary
        {
            get { return KindDescription; }
        }

        #region Description

        /// <summary>
        /// The job's own note for this step - the optional third line on each row.
        /// </summary>
        /// <remarks>
        /// Empty and absent are the same and are stored as absent.
        /// </remarks>
        public string Description
        {
            get { return Step.Description; }
            set
            {
                // Whitespace-only input is stored as null, so clearing the note and never having
                // one save the same way.
                string normalized = string.IsNullOrWhiteSpace(value) ? null : value;
                // Comparing the normalized value keeps repeated blank edits from raising change
                // notifications.
                if (Step.Description == normalized)
                    return;

                Step.Description = normalized;
                PropertyChanged.Notify(() => Description);
            }
        }

        #endregion

        /// <summary>
        /// Re-announces the computed summary line.
        /// </summary>
        /// <remarks>
        /// For editors that change <see cref="Step"/> behind the view model, because the
        /// step exposes its values as properties rather than notifying.
        /// </remarks>
        protected void Refresh()
        {
            PropertyChanged.Notify(() => Summary);
        }

        #region Factory

        /// <summary>
        /// Builds the view model that matches a step's type.
        /// </summary>
        /// <remarks>
        /// Kinds without an editor of their own get <see cref="UnknownStepViewModel"/>,
        /// which passes the step through untouched.
        /// </remarks>
        public static StepViewModel For(WorkflowStep step)
        {
            // Every kind listed in CreatableKinds needs a case here; a missing one would open as
            // an unknown step with no editor.
            switch (step.StepType)
            {
                case StepKind.RunJalnoNix:         return new RunJalnoNixStepViewModel(step);
                case StepKind.RunProgram:          return new RunProgramStepViewModel(step);
                case StepKind.DataFromIdx:         return new DataFromIdxStepViewModel(step);
                case StepKind.DataFromOdbc:        return new DataFromOdbcStepViewModel(step);
                case StepKind.DataFromQb:          return new DataFromQbStepViewModel(step);
                case StepKind.AddRq:               return new AddRqStepViewModel(step);
                case StepKind.DataToOdbc:          return new DataToOdbcStepViewModel(step);
                case StepKind.MatchAndMerge:       return new MatchAndMergeStepViewModel(step);
                case StepKind.DataFromHost:        return new DataFromHostStepViewModel(step);
                case StepKind.OpenFolderInView:    return new OpenFolderInViewStepViewModel(step);
                default:                           return new UnknownStepViewModel(step);
            }
        }

        /// <summary>
        /// The kinds the designer can add, in the picker's order - running a job first.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<StepKind> CreatableKinds
        {
            get
            {
                return new[]
                {
                    StepKind.RunJalnoNix,
                    StepKind.RunProgram,
                    StepKind.DataFromIdx,
                    StepKind.DataFromOdbc,
                    StepKind.DataFromQb,
                    StepKind.AddRq,
                    StepKind.DataToOdbc,
                    StepKind.MatchAndMerge,
                    StepKind.DataFromHost,
                    StepKind.OpenFolderInView
                };
            }
        }

        /// <summary>
        /// The picker's row for a kind.
        /// </summary>
        public static string DescribeKind(StepKind kind)
        {
            switch (kind)
            {
                case StepKind.RunJalnoNix:      return RunJobCaption();
                case StepKind.RunProgram:       return "Run any Program";
                case StepKind.DataFromIdx:      return "Data Source from Delimited Text File";
                case StepKind.DataFromOdbc:     return "Data Source from a Database";
                case StepKind.DataFromQb:       return "Data Source from a QuickBooks Query";
                case StepKind.AddRq:            return "Add Records to QuickBooks";
                case StepKind.DataToOdbc:       return "Write Records to a Database";
                case StepKind.MatchAndMerge:    return "Match and Merge Two Data Sources";
                case StepKind.DataFromHost:     return "Data Source from the Calling Application";
                // The viewer's name comes from Reg32 at run time, so this row follows the product
                // this copy drives.
                case StepKind.OpenFolderInView: return "Open a Folder in " + Reg32.GetOEMName("SimpleView");
                default:                        return kind.ToString();
            }
        }

        /// <summary>
        /// The first picker row, named for the product this copy drives.
        /// </summary>
        private static string RunJobCaption()
        {
            string name = Reg32.GetOEMName("JalnoNix");
            if (string.IsNullOrEmpty(name))
                return "Run a Job";

            // The article follows the first letter only: a name starting with a vowel gets "an",
            // anything else "a".
            string article = "aeiouAEIOU".IndexOf(name[0]) >= 0 ? "an" : "a";

            return "Run " + article + " " + name + " Job";
        }

        /// <summary>
        /// A second line that explains what a picker row actually runs, or nothing when the row needs none.
        /// </summary>
        /// <remarks>
        /// The step kind only names an executable and the job file is what binds a copy to one
        /// product, so this step may also run the other products' jobs - and the caption has to
        /// say that honestly.
        /// </remarks>
        public static string DescribeKindDetail(StepKind kind)
        {
            if (kind != StepKind.RunJalnoNix)
                return null;

            System.Collections.Generic.List<string> others = new System.Collections.Generic.List<string>();
            // Products sharing a display name are listed once; the index product itself is left
            // out.
            foreach (SimpleProduct product in SimpleProduct.All)
            {
                if (product.ProductKey == SimpleProduct.JalnoNix.ProductKey || others.Contains(product.DisplayName))
                    continue;

                others.Add(product.DisplayName);
            }

            if (others.Count == 0)
                return null;

            // Three others "X", "Y" and "Z" join as "X, Y and Z"; one is named alone; none gives
            // no detail line.
            string list = others.Count == 1
                ? others[0]
                : string.Join(", ", others.GetRange(0, others.Count - 1).ToArray()) + " and " + others[others.Count - 1];

            return "The job file decides which application opens it, so this step also runs " + list + " jobs.";
        }
        #endregion
    }

    #region Typed step view models

    /// <summary>
    /// Runs an index job file.
    /// </summary>
    public sealed class RunJalnoNixStepViewModel : StepViewModel
    {
        public RunJalnoNixStepViewModel(WorkflowStep step) : base(step) { }

        /// <summary>
        /// The strongly typed settings object. Edit this and the step's <c>TypeData</c> follows.
        /// </summary>
        public RunJalnoNixSettings Settings
        {
            // Settings is fetched from the step on every read, so the summary always reflects the
            // step's current TypeData.
            get { return Step.TypeDataAs<RunJalnoNixSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.RunJalnoNix); }
        }

        public override string Summary
        {
            get
            {
                // The file name alone is the account; a label first would spend half
                // the summary width on a prefix every row repeats.
                if (!string.IsNullOrEmpty(Settings.ConfigPath))
                    return "Runs " + System.IO.Path.GetFileName(Settings.ConfigPath);

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// Runs any other executable.
    /// </summary>
    public sealed class RunProgramStepViewModel : StepViewModel
    {
        public RunProgramStepViewModel(WorkflowStep step) : base(step) { }

        public RunProgramSettings Settings
        {
            get { return Step.TypeDataAs<RunProgramSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.RunProgram); }
        }

        public override string Summary
        {
            get
            {
                // Program is the whole line's point, so the file name alone leaves the
                // width free rather than repeating a directory on every line.
                if (!string.IsNullOrEmpty(Settings.ExePath))
                    return "Runs " + System.IO.Path.GetFileName(Settings.ExePath);

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// A data source in the hands of whichever application runs the procedure.
    /// </summary>
    public sealed class DataFromHostStepViewModel : StepViewModel
    {
        public DataFromHostStepViewModel(WorkflowStep step) : base(step) { }

        public DataFromHostSettings Settings
        {
            get { return Step.TypeDataAs<DataFromHostSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.DataFromHost); }
        }

        public override string Summary
        {
            // The name later steps await.
            get
            {
                // Only a non-empty table name is quoted; otherwise the row falls back to the
                // kind's caption.
                if (!string.IsNullOrEmpty(Settings.TableName))
                    return "Rows pushed in as \"" + Settings.TableName + "\"";

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// Hands a folder to the viewer application.
    /// </summary>
    public sealed class OpenFolderInViewStepViewModel : StepViewModel
    {
        public OpenFolderInViewStepViewModel(WorkflowStep step) : base(step) { }

        public OpenFolderInViewSettings Settings
        {
            get { return Step.TypeDataAs<OpenFolderInViewSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.OpenFolderInView); }
        }

        /// <summary>
        /// The application the folder is handed to, named for the product this copy drives.
        /// </summary>
        public string ViewerName
        {
            get { return Reg32.GetOEMName("SimpleView"); }
        }

        public override string Summary
        {
            get
            {
                // The folder path is shown in full, not shortened to a file name like the run
                // steps.
                if (!string.IsNullOrEmpty(Settings.FolderPath))
                    return "Opens " + Settings.FolderPath;

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// A delimited text file.
    /// </summary>
    public sealed class DataFromIdxStepViewModel : StepViewModel
    {
        public DataFromIdxStepViewModel(WorkflowStep step) : base(step) { }

        public DataFromIdxSettings Settings
        {
            get { return Step.TypeDataAs<DataFromIdxSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.DataFromIdx); }
        }
    }

    /// <summary>
    /// Rows pulled from a database through an ODBC DSN.
    /// </summary>
    public sealed class DataFromOdbcStepViewModel : StepViewModel
    {
        public DataFromOdbcStepViewModel(WorkflowStep step) : base(step) { }

        public DataFromOdbcSettings Settings
        {
            get { return Step.TypeDataAs<DataFromOdbcSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.DataFromOdbc); }
        }

        public override string Summary
        {
            // The SQL is the whole line's point; quoting it costs width this line cannot spare.
            get
            {
                if (!string.IsNullOrEmpty(Settings.SelectString))
                    return "Reads " + Settings.SelectString;

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// Rows pulled from QuickBooks itself.
    /// </summary>
    public sealed class DataFromQbStepViewModel : StepViewModel
    {
        public DataFromQbStepViewModel(WorkflowStep step) : base(step) { }

        public DataFromQbSettings Settings
        {
            get { return Step.TypeDataAs<DataFromQbSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.DataFromQb); }
        }

        public override string Summary
        {
            // This settings class keeps the record type in QueryType the way
            // AddRqSettings.AddType does.
            get
            {
                if (!string.IsNullOrEmpty(Settings.QueryType))
                    return "Queries " + Settings.QueryType;

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// Creates QuickBooks records from a source.
    /// </summary>
    public sealed class AddRqStepViewModel : StepViewModel
    {
        public AddRqStepViewModel(WorkflowStep step) : base(step) { }

        public AddRqSettings Settings
        {
            get { return Step.TypeDataAs<AddRqSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.AddRq); }
        }

        public override string Summary
        {
            get
            {
                if (!string.IsNullOrEmpty(Settings.AddType))
                    return "Adds " + Settings.AddType + " records";

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// Writes rows back out through ODBC.
    /// </summary>
    public sealed class DataToOdbcStepViewModel : StepViewModel
    {
        public DataToOdbcStepViewModel(WorkflowStep step) : base(step) { }

        public DataToOdbcSettings Settings
        {
            get { return Step.TypeDataAs<DataToOdbcSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.DataToOdbc); }
        }

        public override string Summary
        {
            get
            {
                if (!string.IsNullOrEmpty(Settings.DestTable))
                    return "Writes to " + Settings.DestTable;

                return KindDescription;
            }
        }
    }

    /// <summary>
    /// The two-source join.
    /// </summary>
    public sealed class MatchAndMergeStepViewModel : StepViewModel
    {
        public MatchAndMergeStepViewModel(WorkflowStep step) : base(step) { }

        public MatchAndMergeSettings Settings
        {
            get { return Step.TypeDataAs<MatchAndMergeSettings>(); }
        }

        public override string KindDescription
        {
            get { return StepViewModel.DescribeKind(StepKind.MatchAndMerge); }
        }
    }

    /// <summary>
    /// A step type this version has no editor for - kept verbatim rather than discarded.
    /// </summary>
    public sealed class UnknownStepViewModel : StepViewModel
    {
        public UnknownStepViewModel(WorkflowStep step) : base(step) { }

        public override string KindDescription
        {
            // The number is the only description this view model has; naming it is what
            // makes a passed-through step diagnosable rather than mysterious.
            get { return "Unrecognized step type (" + ((int)Kind) + ")"; }
        }

        public string Message
        {
            get
            {
                return "This step's type is not recognized by this version of "
                    + AppBranding.Name + ". It is left exactly as it was found and will be saved unchanged.";
            }
        }
    }
    #endregion
}

using System;
using System.IO;
using System.Linq;
using Simple.FileFunctions;

namespace Simple.Workflow.Engine
{
    /// <summary>
    /// The programs a workflow can launch, the job file types each one owns, and the
    /// command-line switches used to run or edit those jobs.
    /// </summary>
    public sealed class SimpleProduct
    {
        /// <summary>
        /// Only this product supports exit-after-batch, which also gates minimised runs and job
        /// handoff.
        /// </summary>
        public static readonly SimpleProduct JalnoNix = new SimpleProduct(
            key: "JalnoNix",
            exeName: "JalnoNix.exe",
            extensions: new[] { ".sic" },
            jobDescription: "capture jobs",
            indexFieldValues: true,
            exitAfterBatch: true);

        /// <summary>
        /// Workflow and LegacyQuickBooks share an executable; ForJobFile tells them apart only by
        /// extension.
        /// </summary>
        public static readonly SimpleProduct Workflow = new SimpleProduct(
            key: "SimpleWorkflow",
            exeName: "SimpleWorkflow.exe",
            extensions: new[] { ".siw" },
            jobDescription: "workflow jobs",
            indexFieldValues: false,
            editSwitch: "/edit");

        /// <summary>
        /// The QuickBooks product, whose .sqb jobs open in SimpleWorkflow.exe with the same
        /// edit switch as the workflow product.
        /// </summary>
        public static readonly SimpleProduct LegacyQuickBooks = new SimpleProduct(
            key: "SimpleQB",
            exeName: "SimpleWorkflow.exe",
            extensions: new[] { ".sqb" },
            jobDescription: "jobs",
            indexFieldValues: false,
            editSwitch: "/edit");

        /// <summary>
        /// SimpleCoversheet. Its job is named by a plain quoted path and it runs with
        /// <c>/print</c> and <c>/hide</c>.
        /// </summary>
        public static readonly SimpleProduct Coversheet = new SimpleProduct(
            key: "SimpleCoversheet",
            exeName: "SimpleCoverSheet.exe",
            extensions: new[] { ".xcs", ".scs" },
            jobDescription: "coversheet jobs",
            indexFieldValues: true,
            configSwitch: false,
            runSwitches: new[] { PrintSwitch, HideSwitch },
            editSwitch: "");

        /// <summary>
        /// SimpleSend. Its job is named by a plain quoted path and it runs with <c>/run</c> and
        /// <c>/hide</c>.
        /// </summary>
        public static readonly SimpleProduct Send = new SimpleProduct(
            key: "SimpleSend",
            exeName: "SimpleSend.exe",
            extensions: new[] { ".ssf" },
            jobDescription: "send jobs",
            indexFieldValues: false,
            configSwitch: false,
            runSwitches: new[] { SendSwitch, HideSwitch },
            editSwitch: "");

        /// <summary>
        /// SimpleExport, which owns .sej export jobs.
        /// </summary>
        public static readonly SimpleProduct Export = new SimpleProduct(
            key: "SimpleExport",
            exeName: "SimpleExport.exe",
            extensions: new[] { ".sej" },
            jobDescription: "export jobs",
            indexFieldValues: false);

        /// <summary>
        /// SimpleView, which shows documents and has no job file of its own, so it is not listed
        /// in <see cref="All"/>.
        /// </summary>
        public static readonly SimpleProduct View = new SimpleProduct(
            key: "SimpleView",
            exeName: "SimpleView.exe",
            extensions: new string[0],
            jobDescription: "documents",
            indexFieldValues: false,
            configSwitch: false);

        /// <summary>
        /// Exit once the batch is done.
        /// </summary>
        public const string ExitAfterBatchSwitch = "/t";

        /// <summary>
        /// Show the program's own window even though a command line is present.
        /// </summary>
        public const string ShowWindowSwitch = "/w";

        /// <summary>SimpleCoversheet's print switch (see <see cref="Coversheet"/>).</summary>
        public const string PrintSwitch = "/print";

        /// <summary>
        /// Keep the program's window hidden while it runs.
        /// </summary>
        public const string HideSwitch = "/hide";

        /// <summary>SimpleSend's run switch (see <see cref="Send"/>).</summary>
        public const string SendSwitch = "/run";

        /// <summary>
        /// A null editSwitch means no edit entry point; an empty string means editing by job
        /// argument alone.
        /// </summary>
        private SimpleProduct(string key, string exeName, string[] extensions, string jobDescription,
            bool indexFieldValues, bool exitAfterBatch = false, bool configSwitch = true,
            string[] runSwitches = null, string editSwitch = null)
        {
            ProductKey = key;
            ExeName = exeName;
            Extensions = extensions;
            JobDescription = jobDescription;
            SupportsIndexFieldValues = indexFieldValues;
            SupportsExitAfterBatch = exitAfterBatch;
            UsesConfigSwitch = configSwitch;
            RunSwitches = runSwitches ?? new string[0];
            EditSwitch = editSwitch;
        }

        /// <summary>
        /// True when the job is named with the <c>/c:</c> switch; false when a plain quoted file
        /// name is used instead.
        /// </summary>
        public bool UsesConfigSwitch { get; }

        /// <summary>
        /// Product-specific switches appended to the run command line.
        /// </summary>
        public string[] RunSwitches { get; }

        /// <summary>
        /// The switch that opens one named job in the product's editor, or null when the program
        /// has no such entry point.
        /// </summary>
        public string EditSwitch { get; }

        public bool CanEditFromCommandLine => EditSwitch != null;

        /// <summary>
        /// The command-line argument that names the job: <c>/c:"path"</c> or <c>"path"</c>,
        /// depending on <see cref="UsesConfigSwitch"/>.
        /// </summary>
        public string JobArgument(string jobPath)
        {
            if (string.IsNullOrEmpty(jobPath))
                return string.Empty;
            // The path is wrapped in quotes but not escaped, so a path holding a quote breaks the
            // argument.
            return UsesConfigSwitch ? "/c:\"" + jobPath + "\"" : "\"" + jobPath + "\"";
        }

        /// <summary>
        /// The whole command line that opens <paramref name="jobPath"/> in this product's editor,
        /// or an empty string when it has none.
        /// </summary>
        public string EditArguments(string jobPath)
        {
            if (!CanEditFromCommandLine || string.IsNullOrEmpty(jobPath))
                return string.Empty;

            string job = JobArgument(jobPath);
            // With an empty edit switch, for example Coversheet, the command line is just
            // "\"C:\\a.xcs\"".
            return EditSwitch.Length == 0 ? job : job + " " + EditSwitch;
        }

        /// <summary>The registry ProductKey, e.g. "JalnoNix".</summary>
        public string ProductKey { get; }

        /// <summary>The executable to launch, e.g. "JalnoNix.exe".</summary>
        public string ExeName { get; }

        /// <summary>
        /// The file extensions this product owns, leading dot included.
        /// </summary>
        public string[] Extensions { get; }

        /// <summary>The kind of job this product owns, as shown in file dialogs.</summary>
        public string JobDescription { get; }

        /// <summary>
        /// Whether this product accepts index field values.
        /// </summary>
        public bool SupportsIndexFieldValues { get; }

        /// <summary>
        /// Whether this product supports <see cref="ExitAfterBatchSwitch"/>.
        /// </summary>
        public bool SupportsExitAfterBatch { get; }

        /// <summary>Whether <see cref="ShowWindowSwitch"/> applies; currently the same products.</summary>
        public bool SupportsRunMinimized => SupportsExitAfterBatch;

        /// <summary>
        /// Whether this product can be handed a job file; currently the same products.
        /// </summary>
        public bool SupportsJobHandoff => SupportsExitAfterBatch;

        /// <summary>The product name registered for <see cref="ProductKey"/>.</summary>
        public string DisplayName => Reg32.GetOEMName(ProductKey);

        /// <summary>The product that owns the job file <paramref name="jobPath"/>, or null.</summary>
        public static SimpleProduct ForJobFile(string jobPath)
        {
            if (string.IsNullOrWhiteSpace(jobPath))
                return null;

            string extension;
            // Paths with characters Path rejects yield no owner rather than an exception.
            try { extension = Path.GetExtension(jobPath); }
            catch (ArgumentException) { return null; }
            if (string.IsNullOrEmpty(extension))
                return null;

            // The first product in All whose extension matches wins.
            return All.FirstOrDefault(product =>
                product.Extensions.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The installed executable's full path, or an empty string when it cannot be found.
        /// </summary>
        public string InstalledPath
        {
            get
            {
                try
                {
                    // Every product is looked for beside JalnoNix.exe's expected folder.
                    string folder = Path.GetDirectoryName(JalnoNixProgram.DefaultPath);
                    if (string.IsNullOrEmpty(folder))
                        return string.Empty;

                    string full = Path.Combine(folder, ExeName);
                    return File.Exists(full) ? full : string.Empty;
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// An Open/Save dialog filter with one entry covering every product's job files, one
        /// entry per product, and "All files".
        /// </summary>
        public static string AllJobsFilter
        {
            get
            {
                // For example the combined row reads "All job files
                // (*.sic;*.siw;*.xcs;...)|*.sic;*.siw;*.xcs;...".
                string[] patterns = All.SelectMany(p => p.Extensions).Select(e => "*" + e).ToArray();
                var rows = new System.Collections.Generic.List<string>
                {
                    "All job files (" + string.Join(";", patterns) + ")|" + string.Join(";", patterns)
                };
                foreach (SimpleProduct product in All)
                {
                    string both = string.Join(";", product.Extensions.Select(e => "*" + e));
                    rows.Add(product.DisplayName + " " + product.JobDescription + " (" + both + ")|" + both);
                }
                rows.Add("All files (*.*)|*.*");
                return string.Join("|", rows);
            }
        }

        /// <summary>
        /// Declared after the products so each field is already set when this array is initialised;
        /// moving it above them would fill it with nulls.
        /// </summary>
        public static readonly SimpleProduct[] All =
        {
            JalnoNix,
            Workflow,
            Coversheet,
            Send,
            Export,
            LegacyQuickBooks
        };
    }
}

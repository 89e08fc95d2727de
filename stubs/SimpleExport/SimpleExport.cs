// Stand-in for the SimpleExport product's library: not the real product. It reads an export
// job file as plain XML, shows it, and saves it back.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Simple.Export
{
    /// <summary>An export job file and its settings.</summary>
    public sealed class SimpleExport
    {
        private string _jobFile = string.Empty;

        /// <summary>Whether a file that cannot be read is reported in a message box.</summary>
        public bool EnableErrorMessageBox { get; set; } = true;

        /// <summary>The job's settings, as read from <see cref="JobFile"/>.</summary>
        public XmlDocument Settings { get; private set; }

        /// <summary>True when <see cref="JobFile"/> was read as XML.</summary>
        public bool IsJobFileParsed => Settings != null;

        /// <summary>The export job file; setting it reads the file.</summary>
        public string JobFile
        {
            get { return _jobFile; }
            set
            {
                _jobFile = value ?? string.Empty;
                Settings = null;
                try
                {
                    var document = new XmlDocument { XmlResolver = null };
                    document.Load(_jobFile);
                    Settings = document;
                }
                catch (Exception ex) when (ex is XmlException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    if (EnableErrorMessageBox) MessageBox.Show(ex.Message, "SimpleExport");
                }
            }
        }
    }
}

namespace Simple.Export.UI
{
    /// <summary>What the program showing the export window offers it.</summary>
    public interface IExportHost
    {
        bool IsLicensed { get; }
        bool SupportsService { get; }
        bool ServiceInstalled { get; }
        bool ServiceRunning { get; }
        void InstallService(string jobFile);
        void RemoveService();
        void StartService();
        void StopService();
        void RestartService();
        void ShowActivation();
        void ShowManual();
        void OpenProductWebSite();
    }

    /// <summary>The job shown in the export window.</summary>
    public sealed class ExportViewModel
    {
        public ExportViewModel(XmlDocument settings)
        {
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public XmlDocument Settings { get; }

        /// <summary>Where the job is saved.</summary>
        public string JobFile { get; set; }

        /// <summary>The program showing the window.</summary>
        public IExportHost Host { get; set; }
    }

    /// <summary>Shows an export job's settings as text and saves them back to its file.</summary>
    public sealed class ExportWindow : Window
    {
        public ExportWindow(ExportViewModel model)
        {
            Title = "Export Job";
            Width = 640;
            Height = 480;
            var text = new TextBox { Text = model.Settings.OuterXml, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            var save = new Button { Content = "Save", MinWidth = 80 };
            save.Click += (sender, e) =>
            {
                model.Settings.LoadXml(text.Text);
                model.Settings.Save(model.JobFile);
                Close();
            };
            var panel = new DockPanel { Margin = new Thickness(8) };
            DockPanel.SetDock(save, Dock.Bottom);
            panel.Children.Add(save);
            panel.Children.Add(text);
            Content = panel;
        }
    }
}

using System.Windows.Controls;

namespace Simple.Workflow.UI.StepEditors
{
    public partial class DataFromHostEditor : UserControl
    {
        public DataFromHostEditor()
        {
            InitializeComponent();
            // The two table names offered are fixed; nothing else can be picked from this list.
            TableNameBox.ItemsSource = new[] {"Documents", "LineItems"};
        }
    }
}

/*
 * Offers the host data's documents table and line items table as the choices in the table name
 * box.
 */
using System.Windows.Controls;
using Simple.Workflow.Engine;

namespace Simple.Workflow.UI.StepEditors
{
    public partial class DataFromHostEditor : UserControl
    {
        public DataFromHostEditor()
        {
            InitializeComponent();
            TableNameBox.ItemsSource = new[] {HostDataTable.DocumentsTableName, HostDataTable.LineItemsTableName};
        }
    }
}

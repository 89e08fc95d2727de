using System.Collections.Generic;
using System.Data;
using System.Windows;

namespace Simple.Workflow.UI
{
    /// <summary>
    /// Shows the rows a data source actually returned, so someone can check that the
    /// source is pointing at the right data before the job is saved.
    /// </summary>
    public partial class DataPreviewWindow : Window
    {
        public DataPreviewWindow()
        {
            InitializeComponent();
            WindowPlacement.Attach( this, "DataPreviewWindow" );
        }

        /// <summary>
        /// A preview is a quick check, not a way to open the whole source; when this many
        /// rows are shown the summary says that only the first ones are included.
        /// </summary>
        public const int MaxRows = 200;

        public static void ShowRows( IList<IReadOnlyDictionary<string, string>> rows, string title, Window owner )
        {
            var window = new DataPreviewWindow { Title = title };
            if( owner != null ) window.Owner = owner;
            window.Populate( rows );
            window.ShowDialog();
        }

        private void Populate( IList<IReadOnlyDictionary<string, string>> rows )
        {
            // The table is made only to give the grid columns and rows to bind to; all cells are
            // strings.
            var table = new DataTable();
            var columns = new List<string>();

            // Columns are taken in the order they are first seen, because different
            // adapters may return different fields rather than every row being identical.
            foreach( var row in rows )
            {
                foreach( string column in row.Keys )
                {
                    // A column's name is added once, even when it turns up in many rows.
                    if( !columns.Contains( column ) )
                    {
                        columns.Add( column );
                        table.Columns.Add( column );
                    }
                }
            }

            foreach( var row in rows )
            {
                DataRow dataRow = table.NewRow();
                foreach( string column in columns )
                    dataRow[column] = row.TryGetValue( column, out string value ) ? value : string.Empty;
                table.Rows.Add( dataRow );
            }

            Grid.ItemsSource = table.DefaultView;
            Grid.AutoGenerateColumns = true;

            // This window does not cut rows; it only reports the limit when the caller's list has
            // reached MaxRows, so exactly 200 rows are also called "the first 200".
            SummaryText.Text = rows.Count == 0
                ? "The data source returned no rows."
                : rows.Count + " row(s), " + columns.Count + " column(s)" +
                  ( rows.Count >= MaxRows ? " - showing the first " + MaxRows + " only." : "." );
        }

        private void Close_Click( object sender, RoutedEventArgs e ) { Close(); }
    }
}

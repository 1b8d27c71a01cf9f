/*
 * Binds DB.Errors to the grid. Delete all clears the errors through DB.DeleteAllErrors and then
 * rebinds the grid.
 */
using System.Windows;

namespace VelviDor.Common.Windows
{
    /// <summary>The errors logged to the errors database, newest first.</summary>
    public partial class ErrorsList : Window
    {
        public ErrorsList()
        {
            InitializeComponent();
            ErrorGrid.ItemsSource = DB.Errors;
        }

        private void OnDeleteAll(object sender, RoutedEventArgs e)
        {
            DB.DeleteAllErrors();
            // Reading DB.Errors again makes the grid show the state after the delete.
            ErrorGrid.ItemsSource = DB.Errors;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

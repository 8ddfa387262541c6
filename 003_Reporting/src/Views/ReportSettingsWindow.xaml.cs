using System.Windows;
using Reporting.Models;

namespace Reporting.Views
{
    /// <summary>
    /// Edits the ReportFormatSettings given as DataContext; OK closes with DialogResult true.
    /// </summary>
    public partial class ReportSettingsWindow : Window
    {
        public ReportSettingsWindow()
        {
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // The station grid steps by these intervals, so they must be positive.
            if (DataContext is ReportFormatSettings s && (s.MinorStationInterval <= 0 || s.MajorStationInterval <= 0))
            {
                MessageBox.Show("Os intervalos das estacas devem ser maiores que zero.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}

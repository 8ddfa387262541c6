using System.Windows;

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
            DialogResult = true;
        }
    }
}

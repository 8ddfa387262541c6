/*
 * Window that shows the given FlowDocument in DocViewer; a null document leaves the viewer as the
 * XAML defines it.
 */
using System.Windows;
using System.Windows.Documents;

namespace Reporting.Views
{
    public partial class ReportPreviewWindow : Window
    {
        public ReportPreviewWindow(FlowDocument document)
        {
            InitializeComponent();
            if (document != null)
            {
                DocViewer.Document = document;
            }
        }
    }
}

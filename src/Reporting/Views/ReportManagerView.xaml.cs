/*
 * Code-behind for a user control that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Reporting.Views
{
    public partial class ReportManagerView : UserControl
    {
        public ReportManagerView()
        {
            InitializeComponent();
        }
    }
}

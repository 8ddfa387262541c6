/*
 * Code-behind for the section viewer window; it only loads the layout defined in XAML through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenreBex.Tools.SectionViewer.UI
{
    /// <summary>
    /// Interaction logic for SectionViewerView.xaml
    /// </summary>
    public partial class SectionViewerView : Window
    {
        public SectionViewerView()
        {
            InitializeComponent();
        }
    }
}

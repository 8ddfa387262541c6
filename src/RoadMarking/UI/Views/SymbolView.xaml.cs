/*
 * Loads the XAML markup only; no DataContext is set here.
 */
using System.Windows;
using System.Windows.Controls;

namespace RoadMarking.UI.Views
{
    public partial class SymbolView : Window
    {
        public SymbolView()
        {
            InitializeComponent();
        }
    }
}

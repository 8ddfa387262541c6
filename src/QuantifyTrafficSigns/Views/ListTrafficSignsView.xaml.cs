/*
 * Window code-behind whose constructor only loads its XAML-defined layout.
 */
using System.Windows;

namespace QuantifyTrafficSigns.Views
{
    public partial class ListTrafficSignsView : Window
    {
        public ListTrafficSignsView()
        {
            InitializeComponent();
        }
    }
}

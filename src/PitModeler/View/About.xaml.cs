/*
 * Code-behind for the About window; it only loads the XAML layout.
 */
using System.Windows;

namespace PitModeler.View
{
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }
    }
}

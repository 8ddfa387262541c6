using System.Windows;

namespace RenreBex.View
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Builds the window from About.xaml.
        /// </summary>
        public About()
        {
            InitializeComponent();
        }
    }
}

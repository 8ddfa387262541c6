/*
 * Code-behind for the Help window; its two click handlers open external links through shell
 * execution.
 */
using System.Diagnostics;
using System.Windows;

namespace RenreBex.View
{
    public partial class Help : Window
    {
        public Help()
        {
            InitializeComponent();
        }
        private void WhatsApp_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the system open the URL with its default handler instead of
            // treating it as an executable path.
            Process.Start(new ProcessStartInfo("https://wa.me/5500000000000") { UseShellExecute = true });
        }

        private void Site_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.product.example/") { UseShellExecute = true });
        }
    }
}

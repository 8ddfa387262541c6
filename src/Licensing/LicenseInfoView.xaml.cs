/*
 * Hosts the license information window. The constructor builds a LicenseInfoViewModel from the
 * given manager and gives it a callback that closes this window, so the view model can dismiss it
 * after removing the license.
 */
using System.Windows;
using System.Windows.Input;

namespace Licensing
{
    /// <summary>
    /// Interação lógica para LicenseInfoView.xaml
    /// </summary>
    public partial class LicenseInfoView : Window
    {
        public LicenseInfoView(LicenseManager manager)
        {
            InitializeComponent();

            var vm = new LicenseInfoViewModel(manager);
            vm.CloseAction = () => this.Close();
            this.DataContext = vm;
        }

        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is pressed, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }
    }
}

/*
 * Code-behind for the login window: it sets a LoginViewModel as DataContext, closes with a true
 * DialogResult when the view model requests it, and blocks closing while a login is running.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Licensing.Model;

namespace Licensing
{
    public partial class LoginView : Window
    {
        /// <summary>
        /// Builds a manager from fixed configuration values and delegates to the other constructor.
        /// </summary>
        public LoginView() : this(new LicenseManager(new LicenseConfig
        {
            AppName = "RenreBex",
            OwnerId = "<keyauth-owner-id>",
            Version = "1.0",
            RegistryPath = @"Software\RenreBex",
            EncryptionSecret = "<encryption-secret>"
        })) { }

        public LoginView(LicenseManager manager)
        {
            InitializeComponent();

            var viewModel = new LoginViewModel(manager);
            Closing += (_, e) =>
            {
                // Cancels any close, including the one from CloseApp, while IsBusy is set.
                if (viewModel.IsBusy) e.Cancel = true;
            };
            viewModel.RequestClose += (_, _) =>
            {
                DialogResult = true;
                Close();
            };
            DataContext = viewModel;
        }

        private void CloseApp(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }
    }
}

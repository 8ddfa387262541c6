/*
 * Turns LicenseManager.CurrentLicense into display strings and a status brush once, at
 * construction, then raises one change notification so the bindings read them all. The remove
 * command asks for confirmation and calls LicenseManager.Logout. It then closes the owning window
 * through CloseAction, or shows the failure code and description and records a diagnostic. Values
 * are not reloaded after construction.
 */
using Licensing.Model;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Licensing
{
    public class LicenseInfoViewModel : INotifyPropertyChanged
    {
        private readonly LicenseManager _manager;

        public Action CloseAction { get; set; }

        // Propriedades de Exibição
        public string StatusText { get; set; } = "Carregando...";
        public Brush StatusColor { get; set; } = Brushes.Gray;
        public string LicenseType { get; set; } = "-";
        public string ExpiryDate { get; set; } = "-";
        public string DaysRemaining { get; set; } = "-";
        public string LicenseKeyMasked { get; set; } = "-";
        public string HardwareId { get; set; } = "-";
        public ICommand RemoveLicenseCommand { get; }

        public LicenseInfoViewModel(LicenseManager manager)
        {
            _manager = manager;
            RemoveLicenseCommand = new RelayCommand(_ => RemoveLicense());
            // LoadData runs inside the constructor, before the window assigns CloseAction and
            // DataContext, so the values are ready when binding starts.
            LoadData();
        }

        private void LoadData()
        {
            var license = _manager.CurrentLicense;

            if (license != null && license.IsValid)
            {
                StatusText = "LICENÇA ATIVA";
                StatusColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#107C41")); // Verde
                LicenseType = license.Type;
                ExpiryDate = license.ExpiresAt.ToString("dd/MM/yyyy");

                int days = license.DaysRemaining;
                // Zero or negative remaining days both show the expired-today text. For example,
                // 12 shows as "12 dias".
                DaysRemaining = days > 0 ? $"{days} dias" : "Expirada hoje";

                // Mascara da chave (mostra apenas inicio e fim)
                if (!string.IsNullOrEmpty(license.LicenseKey) && license.LicenseKey.Length > 8)
                {
                    var key = license.LicenseKey;
                    // Keys longer than eight characters keep only their first and last four, so
                    // "ABCD1234EFGH5678" becomes "ABCD...5678". Shorter, empty or null keys are
                    // shown unchanged.
                    LicenseKeyMasked = key.Substring(0, 4) + "..." + key.Substring(key.Length - 4);
                }
                else
                {
                    LicenseKeyMasked = license.LicenseKey;
                }

                HardwareId = license.HWID;
            }
            else
            {
                StatusText = "NENHUMA LICENÇA";
                StatusColor = Brushes.Red;
            }

            // The properties are plain auto-properties without notification. This single call with
            // a null name is what tells WPF that every property changed, so assigning them later
            // would not refresh the view.
            OnPropertyChanged(null); // Atualiza tudo
        }

        private void RemoveLicense()
        {
            var result = MessageBox.Show(
                "Tem certeza que deseja remover a licença deste computador?",
                "Remover Licença",
                MessageBoxButton.YesNo,
                MessageBoxImage.Exclamation);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _manager.Logout();
                    MessageBox.Show("Licença removida com sucesso.");
                    CloseAction?.Invoke();
                }
                catch (LicenseException exception)
                {
                    // The full diagnostic goes through Record, while the user sees only the code
                    // and the description. Exceptions other than LicenseException are not caught
                    // here.
                    LicenseDiagnostics.Record(exception, "remoção da licença");
                    MessageBox.Show($"[{exception.Code}] {exception.Message}",
                        "RenreBex", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        // Implementação simplificada de INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

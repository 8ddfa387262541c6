/*
 * Backs the login window. It trims the entered key, runs initialization and then login through
 * LicenseManager, and exposes status text, colour and a copyable diagnostic for binding. IsBusy
 * disables editing and the login command while a login runs. RequestClose is raised only after a
 * successful login has fully finished. A cache-read failure the manager recorded earlier is shown
 * at construction.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using Licensing.Model;

namespace Licensing
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        private readonly LicenseManager _licenseManager;

        public event EventHandler RequestClose;

        private string _licenseKey;
        private string _statusMessage;
        private Brush _statusColor = Brushes.Gray;
        private string _diagnosticText;
        private string _copyStatus;
        private bool _isBusy;

        public LoginViewModel(LicenseManager manager)
        {
            _licenseManager = manager;
            // Execute returns at the first await, so repeat clicks are blocked by IsBusy rather
            // than by the task finishing.
            LoginCommand = new RelayCommand(async _ => await ExecuteLoginAsync(), _ => !IsBusy);
            CopyDiagnosticCommand = new RelayCommand(
                _ => CopyDiagnostic(),
                _ => HasDiagnostic);
            if (manager.LastCacheFailure != null)
            {
                ShowFailure(manager.LastCacheFailure, "leitura da licença salva");
            }
        }

        public string LicenseKey
        {
            get => _licenseKey;
            set
            {
                _licenseKey = value;
                OnPropertyChanged(nameof(LicenseKey));
                // Editing the key clears the old message and diagnostic, except during a login, so
                // progress text is not wiped.
                if (!IsBusy)
                {
                    StatusMessage = string.Empty;
                    DiagnosticText = string.Empty;
                    CopyStatus = string.Empty;
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(nameof(StatusMessage)); }
        }

        public Brush StatusColor
        {
            get => _statusColor;
            set { _statusColor = value; OnPropertyChanged(nameof(StatusColor)); }
        }

        public string DiagnosticText
        {
            get => _diagnosticText;
            private set
            {
                _diagnosticText = value;
                OnPropertyChanged(nameof(DiagnosticText));
                OnPropertyChanged(nameof(HasDiagnostic));
                // Requerying lets CopyDiagnosticCommand re-evaluate HasDiagnostic.
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public string CopyStatus
        {
            get => _copyStatus;
            private set { _copyStatus = value; OnPropertyChanged(nameof(CopyStatus)); }
        }

        public bool HasDiagnostic => !string.IsNullOrEmpty(DiagnosticText);

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
                OnPropertyChanged(nameof(CanEdit));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
        }

        public bool CanEdit => !IsBusy;

        public ICommand LoginCommand { get; }

        public ICommand CopyDiagnosticCommand { get; }

        internal async Task ExecuteLoginAsync()
        {
            // Guards calls that bypass the command's CanExecute.
            if (IsBusy) return;
            if (string.IsNullOrWhiteSpace(LicenseKey))
            {
                StatusMessage = "Por favor, insira uma chave.";
                StatusColor = Brushes.Red;
                return;
            }

            string key = LicenseKey.Trim();
            IsBusy = true;
            DiagnosticText = string.Empty;
            CopyStatus = string.Empty;
            StatusColor = Brushes.Blue;
            // Holds the last step begun, so the diagnostic names initialization or login as the
            // failing stage.
            string stage = "inicialização da conexão";
            bool success = false;
            try
            {
                StatusMessage = "Conectando ao serviço de licenças...";
                await _licenseManager.InitAsync();
                stage = "validação e gravação da licença";
                StatusMessage = "Validando e salvando a licença...";

                success = await _licenseManager.LoginAsync(key);
                if (!success)
                {
                    // A false result is turned into a Rejected exception so it follows the same
                    // failure path as thrown errors.
                    throw new LicenseException(LicenseFailureCode.Rejected);
                }

                StatusMessage = "Licença ativada e salva com sucesso.";
                StatusColor = Brushes.Green;
            }
            catch (Exception exception)
            {
                // Each exception goes through FromException to get the LicenseException that
                // ShowFailure takes.
                ShowFailure(LicenseFailures.FromException(exception), stage);
            }
            finally
            {
                IsBusy = false;
            }

            // Raised after the finally has cleared IsBusy; raised earlier, the window's Closing
            // handler would cancel the close.
            if (success) RequestClose?.Invoke(this, EventArgs.Empty);
        }

        private void ShowFailure(LicenseException error, string stage)
        {
            StatusMessage = $"[{error.Code}] {error.Message}";
            StatusColor = Brushes.Red;
            // Non-empty diagnostic text enables the copy command through HasDiagnostic.
            DiagnosticText = LicenseDiagnostics.Record(error, stage);
        }

        private void CopyDiagnostic()
        {
            try
            {
                System.Windows.Clipboard.SetText(DiagnosticText);
                CopyStatus = "Diagnóstico copiado. Envie ao suporte.";
            }
            catch
            {
                CopyStatus = "A área de transferência não está disponível. Informe ao suporte o código mostrado acima.";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

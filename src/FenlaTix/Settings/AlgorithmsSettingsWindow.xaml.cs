/*
 * Hosts the algorithm settings dialog. The constructor binds a new AlgorithmsSettingsViewModel as
 * DataContext and subscribes to its two events. A save shows a confirmation and closes with
 * DialogResult true, while a defaults restore only shows a message and the window stays open.
 */
using System.Windows;

namespace FenlaTix.Settings
{
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public partial class AlgorithmsSettingsWindow : Window
    {
        public AlgorithmsSettingsWindow()
        {
            InitializeComponent();
            var vm = new AlgorithmsSettingsViewModel();
            DataContext = vm;

            // Eventos do ViewModel
            vm.RequestCloseAfterSave += () =>
            {
                MessageBox.Show("Configurações salvas com sucesso.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            };

            vm.RequestShowDefaultsRestored += () =>
            {
                MessageBox.Show("Padrões restaurados.", "Configurações", MessageBoxButton.OK, MessageBoxImage.Information);
            };
        }
    }
}

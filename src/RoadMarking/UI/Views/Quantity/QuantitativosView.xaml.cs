/*
 * Binds the window to the given view model and wires its events: RequestClose closes the window,
 * and RequestSettingsWindow opens a modal settings window owned by this one that shares the same
 * view model.
 */
using RoadMarking.UI.MVVM;
using RoadMarking.UI.ViewModels.Quantity;
using System.Windows;

namespace RoadMarking.UI.Views.Quantity
{
    public partial class QuantitativosView : Window
    {
        public QuantitativosView(QuantitativosViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            viewModel.RequestClose += () => this.Close();

            viewModel.RequestSettingsWindow += () => {
                var settingsWindow = new QuantitativosConfigWindow(viewModel);
                settingsWindow.Owner = this;
                settingsWindow.ShowDialog();
            };
        }
    }
}

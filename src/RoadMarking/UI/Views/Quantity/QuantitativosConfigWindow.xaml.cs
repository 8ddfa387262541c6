/*
 * Edits the settings of a view model shared with its owner; the Save button calls SaveSettings and
 * then closes the window, so settings are saved first.
 */
using System.Windows;
using System.Windows.Controls;
using RoadMarking.UI.ViewModels.Quantity;
using RoadMarking.UI.MVVM;

namespace RoadMarking.UI.Views.Quantity
{
    public partial class QuantitativosConfigWindow : Window
    {
        private readonly QuantitativosViewModel _viewModel;

        public QuantitativosConfigWindow(QuantitativosViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SaveSettings();
            Close();
        }
    }
}

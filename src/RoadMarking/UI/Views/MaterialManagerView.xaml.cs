/*
 * Window that takes its view model in the constructor and closes with DialogResult true when the
 * view model raises RequestClose. Setting DialogResult requires that the window was opened with
 * ShowDialog.
 */
using System.Windows;
using RoadMarking.UI.ViewModels;

namespace RoadMarking.UI.Views
{
    public partial class MaterialManagerView : Window
    {
        public MaterialManagerView(MaterialManagerViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;

            viewModel.RequestClose += () =>
            {
                this.DialogResult = true;
                this.Close();
            };
        }
    }
}

/*
 * Creates its own view model when built. When the window closes, the base close handling runs
 * first and Cleanup is then called on the view model, if it is still the DataContext.
 */
using RoadMarking.UI.ViewModels;
using System;
using System.Windows;

namespace RoadMarking.UI.Views
{
    public partial class TransversalView : Window
    {
        public TransversalView()
        {
            InitializeComponent();
            DataContext = new TransversalViewModel();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (DataContext is TransversalViewModel vm)
            {
                vm.Cleanup();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}

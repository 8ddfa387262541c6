/*
 * Binds the window to a new view model that gets this window as an argument.
 */
using RoadMarking.UI.ViewModels;
using System.Windows;

namespace RoadMarking.UI.Views
{
    public partial class ProjectionSettingsView : Window
    {
        public ProjectionSettingsView()
        {
            InitializeComponent();
            DataContext = new ProjectionSettingsViewModel(this);
        }
    }
}

using System.Windows;
using RoadMarking.Infrastructure.Civil3D;

namespace RoadMarking.UI.Views
{
    /// <summary>
    /// Главное окно плагина «Разметка». Открывается в контексте AutoCAD Civil 3D.
    /// </summary>
    public partial class MainView : Window
    {
        public MainView()
        {
            // Loads the XAML-defined content.
            InitializeComponent();
        }

        /// <summary>
        /// Clears preview graphics before base close handling, so temporary drawing objects do not
        /// outlive the window.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            Civil3DService.ClearPreview();
            base.OnClosed(e);
        }
    }
}

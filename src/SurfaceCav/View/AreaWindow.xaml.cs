/*
 * Window code-behind that only builds its XAML-defined layout and holds no logic.
 */
using SurfaceCav.Services;
using SurfaceCav.ViewModels;
using System.Windows;

namespace SurfaceCav.View
{
    public partial class AreaWindow : Window
    {
        public AreaWindow()
        {
            InitializeComponent();
        }
    }
}

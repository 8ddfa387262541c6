/*
 * Shows the longitudinal window; on closing it removes any preview left in Civil 3D, then runs the
 * base close handling.
 */
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.UI.ViewModels;
using System;
using System.Windows;

namespace RoadMarking.UI.Views
{
    public partial class LongitudinalView : Window
    {
        public LongitudinalView()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Limpa qualquer preview que tenha ficado no Civil 3D
            Civil3DService.ClearPreview();
            base.OnClosed(e);
        }
    }
}

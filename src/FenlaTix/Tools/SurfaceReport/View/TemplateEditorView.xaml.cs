/*
 * Once the view has loaded, connects the view model's bridge to the Editor rich text box so that
 * formatting commands reach it.
 */
using System.Windows.Controls;
using FenlaTix.Tools.SurfaceReport.ViewModel;

namespace FenlaTix.Tools.SurfaceReport.View
{
    public partial class TemplateEditorView : UserControl
    {
        public TemplateEditorView()
        {
            InitializeComponent();

            Loaded += (_, __) =>
            {
                // If DataContext is not the editor view model yet, nothing is attached.
                if (DataContext is TemplateEditorViewModel vm)
                    vm.Bridge.Attach(Editor);
            };
        }
    }
}

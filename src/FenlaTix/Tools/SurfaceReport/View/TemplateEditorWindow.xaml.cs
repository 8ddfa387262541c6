/*
 * Code-behind for the editor window; it only loads its markup.
 */
using System.Windows;

namespace FenlaTix.Tools.SurfaceReport.View
{
    public partial class TemplateEditorWindow : Window
    {
        public TemplateEditorWindow()
        {
            InitializeComponent();
        }
    }
}

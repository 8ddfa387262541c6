using System.Windows.Controls;

namespace GeometryDesign.Views
{
    /// <summary>The ramp design palette; its bindings target MainViewModel.</summary>
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
        }
    }
}

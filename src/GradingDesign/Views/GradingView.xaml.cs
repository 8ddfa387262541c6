using System.Windows.Controls;

namespace GradingDesign.Views
{
    /// <summary>The grading palette's content; everything it shows is bound to GradingViewModel.</summary>
    public partial class GradingView : UserControl
    {
        public GradingView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace FenlaTix
{
    /// <summary>The FenlaTix palette's content: the points tree and its commands; WpfHostControl sets its PointsTreeViewModel.</summary>
    public partial class ConnectPointsView : UserControl
    {
        public ConnectPointsView()
        {
            InitializeComponent();
        }
    }
}

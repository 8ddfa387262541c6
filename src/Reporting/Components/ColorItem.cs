using System.Windows.Media;

namespace Reporting.Components
{
    /// <summary>
    /// Item de cor exibido no ColorComboBox.
    /// </summary>
    public class ColorItem
    {
        public string Name { get; set; }

        public SolidColorBrush Brush { get; set; }

        /// <summary>
        /// Formatted as #AARRGGBB, e.g. red gives #FFFF0000; null when no brush is set.
        /// </summary>
        public string HexValue => Brush?.Color.ToString();
    }
}

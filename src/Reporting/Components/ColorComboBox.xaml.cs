/*
 * Presents a fixed palette of colors in a combo box and keeps its selection in step with a two-way
 * bindable SelectedBrush dependency property, which defaults to black. Picking an item writes that
 * item's brush to SelectedBrush. Setting SelectedBrush from code or a binding selects the palette
 * entry with the same color. Both directions share the _isUpdating flag, so the write made by one
 * side does not trigger the other side again.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Reporting.Components
{
    /// <summary>
    /// ComboBox de seleção de cores com a propriedade SelectedBrush vinculável.
    /// </summary>
    public partial class ColorComboBox : UserControl
    {
        /// <summary>
        /// Set while either direction is writing its counterpart. The handler that this write
        /// triggers then returns at once instead of echoing the change back.
        /// </summary>
        private bool _isUpdating;

        public static readonly DependencyProperty SelectedBrushProperty =
            DependencyProperty.Register(
                "SelectedBrush",
                typeof(Brush),
                typeof(ColorComboBox),
                new FrameworkPropertyMetadata(
                    Brushes.Black,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedBrushChanged));

        public Brush SelectedBrush
        {
            get => (Brush)GetValue(SelectedBrushProperty);
            set => SetValue(SelectedBrushProperty, value);
        }

        public ObservableCollection<ColorItem> AvailableColors { get; } = new ObservableCollection<ColorItem>();

        public ColorComboBox()
        {
            // Fills AvailableColors with the palette before the collection becomes the combo box's
            // ItemsSource below.
            LoadDefaultColors();
            InitializeComponent();

            MainComboBox.ItemsSource = AvailableColors;
            // Only a ColorItem selection updates SelectedBrush. A cleared selection, where
            // SelectedItem is null, leaves the property as it was.
            MainComboBox.SelectionChanged += (s, e) =>
            {
                if (_isUpdating) return;

                if (MainComboBox.SelectedItem is ColorItem item)
                {
                    _isUpdating = true;
                    SelectedBrush = item.Brush;
                    _isUpdating = false;
                }
            };
        }

        /// <summary>
        /// Matches by Color value, not by brush instance. A bound new SolidColorBrush(Colors.Red)
        /// therefore selects the "Vermelho" entry. A color missing from the palette makes match
        /// null and clears the selection. A brush that is not a SolidColorBrush leaves the
        /// selection unchanged.
        /// </summary>
        private static void OnSelectedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (ColorComboBox)d;
            if (control._isUpdating) return;

            if (e.NewValue is SolidColorBrush newBrush)
            {
                var match = control.AvailableColors.FirstOrDefault(c => c.Brush.Color == newBrush.Color);

                control._isUpdating = true;
                control.MainComboBox.SelectedItem = match;
                control._isUpdating = false;
            }
        }

        private void LoadDefaultColors()
        {
            var colors = new[]
            {
                new { Name = "Preto", Color = Colors.Black },
                new { Name = "Transparente", Color = Colors.Transparent },
                new { Name = "Vermelho", Color = Colors.Red },
                new { Name = "Verde", Color = Colors.Green },
                new { Name = "Azul", Color = Colors.Blue },
                new { Name = "Amarelo", Color = Colors.Yellow },
                new { Name = "Ciano", Color = Colors.Cyan },
                new { Name = "Magenta", Color = Colors.Magenta },
                new { Name = "Branco", Color = Colors.White },
                new { Name = "Cinza", Color = Colors.Gray },
                new { Name = "Laranja", Color = Colors.Orange },
                new { Name = "Roxo", Color = Colors.Purple },
                new { Name = "Marrom", Color = Colors.Brown }
            };

            foreach (var c in colors)
            {
                // Each entry gets its own SolidColorBrush, and that brush is the instance handed
                // to SelectedBrush when the entry is picked.
                AvailableColors.Add(new ColorItem
                {
                    Name = c.Name,
                    Brush = new SolidColorBrush(c.Color)
                });
            }
        }
    }
}

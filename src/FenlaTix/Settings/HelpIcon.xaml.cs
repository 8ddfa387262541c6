/*
 * A help control whose three string dependency properties, Title, Description and Hint, each
 * default to empty and carry the text for its markup. OnTogglePopup flips PART_Popup between open
 * and closed, and HintVisibility hides the hint when Hint has no visible text.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace FenlaTix.Settings
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public partial class HelpIcon : UserControl
    {
        public HelpIcon()
        {
            // Must run first: it loads the markup and assigns PART_Popup, which OnTogglePopup
            // dereferences.
            InitializeComponent();
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(HelpIcon), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(HelpIcon), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(HelpIcon), new PropertyMetadata(string.Empty));

        public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
        public string Description { get => (string)GetValue(DescriptionProperty); set => SetValue(DescriptionProperty, value); }
        public string Hint { get => (string)GetValue(HintProperty); set => SetValue(HintProperty, value); }

        /// <summary>
        /// Computed on each read and not backed by a dependency property, so nothing announces a
        /// change when Hint changes later; "  " gives Collapsed and "x" gives Visible.
        /// </summary>
        public System.Windows.Visibility HintVisibility => string.IsNullOrWhiteSpace(Hint)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        private void OnTogglePopup(object sender, System.Windows.RoutedEventArgs e)
        {
            PART_Popup.IsOpen = !PART_Popup.IsOpen;
        }
    }
}

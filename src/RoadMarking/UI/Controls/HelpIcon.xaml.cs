/*
 * User control that shows a help popup whose text comes from three string dependency properties:
 * Title, Description and Hint. A click handler toggles PART_Popup open or closed, but only when
 * there is a title or a description to show.
 */
using System.Windows;
using System.Windows.Controls;

namespace RoadMarking.UI.Controls
{
    /// <summary>
    /// Ícone de ajuda (?) que abre um popup com título, descrição e dica
    /// </summary>
    public partial class HelpIcon : UserControl
    {
        /// <summary>
        /// Registered without metadata, so each property defaults to null until it is set or bound.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(HelpIcon));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description), typeof(string), typeof(HelpIcon));

        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register(nameof(Hint), typeof(string), typeof(HelpIcon));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        public HelpIcon()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Hint alone does not open the popup: with Title and Description both blank, the handler
        /// returns and leaves the popup as it is. Otherwise each call flips IsOpen.
        /// </summary>
        private void OnTogglePopup(object sender, RoutedEventArgs e)
        {
            // Não mostra se não tem conteúdo
            if (string.IsNullOrWhiteSpace(Title) && string.IsNullOrWhiteSpace(Description))
                return;

            PART_Popup.IsOpen = !PART_Popup.IsOpen;
        }
    }
}

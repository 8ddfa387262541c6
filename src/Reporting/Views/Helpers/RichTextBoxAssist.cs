/*
 * Keeps a WPF RichTextBox in two-way sync with a XAML string and with bindable formatting values,
 * and adds static commands that insert content and reshape tables. Setting DocumentXaml loads a
 * FlowDocument and hooks the box's events; each TextChanged writes the serialized document back,
 * and each SelectionChanged copies the selection's formatting into the Selected* properties.
 * Changing a Selected* property from outside updates a per-box typing style and applies it at the
 * caret. A per-box IsUpdating flag stops these paths from echoing through each other's callbacks.
 * Table commands use a grid map that resolves spans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Xml;

namespace Reporting.Views.Helpers
{
    /// <summary>
    /// Holds no static state of its own; everything per editor lives in attached properties set on
    /// each RichTextBox, so one class can serve any number of boxes.
    /// </summary>
    public static class RichTextBoxAssist
    {
        /// <summary>
        /// Per-box reentrancy flag. Code that writes to the box or to its attached properties sets
        /// it first, and the change callbacks and the SelectionChanged handler return immediately
        /// while it is true, so a value copied out of the document is not applied back into it.
        /// </summary>
        private static readonly DependencyProperty IsUpdatingProperty =
            DependencyProperty.RegisterAttached("IsUpdating", typeof(bool), typeof(RichTextBoxAssist), new PropertyMetadata(false));

        private static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);
        private static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

        /// <summary>
        /// Formatting to use for the next typed characters, kept per box; it is mutated in place by
        /// the Selected* change callbacks rather than rebuilt.
        /// </summary>
        private class TypingStyle
        {
            public FontFamily FontFamily { get; set; }
            public double FontSize { get; set; }
            public Brush Foreground { get; set; }
        }

        /// <summary>
        /// Starts as null; EnsureTypingStyle creates and stores the instance the first time any
        /// path needs it.
        /// </summary>
        private static readonly DependencyProperty TypingStyleProperty =
            DependencyProperty.RegisterAttached("TypingStyle", typeof(TypingStyle), typeof(RichTextBoxAssist), new PropertyMetadata(null));

        private static TypingStyle GetTypingStyle(DependencyObject obj) =>
            (TypingStyle)obj.GetValue(TypingStyleProperty);
        private static void SetTypingStyle(DependencyObject obj, TypingStyle value) =>
            obj.SetValue(TypingStyleProperty, value);

        /// <summary>
        /// Binds two-way by default with an empty-string default. Its callback is the only place
        /// the TextChanged, SelectionChanged, PreviewKeyDown and Loaded handlers are attached, so a
        /// box only becomes live once this value changes.
        /// </summary>
        public static readonly DependencyProperty DocumentXamlProperty =
            DependencyProperty.RegisterAttached("DocumentXaml", typeof(string), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnDocumentXamlChanged));

        public static string GetDocumentXaml(DependencyObject obj) => (string)obj.GetValue(DocumentXamlProperty);
        public static void SetDocumentXaml(DependencyObject obj, string value) => obj.SetValue(DocumentXamlProperty, value);

        /// <summary>
        /// Replaces the whole document whenever the bound XAML changes from outside. Writes made by
        /// Rtb_TextChanged set IsUpdating first and are ignored here, so typing does not reload the
        /// document or reset the caret.
        /// </summary>
        private static void OnDocumentXamlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Handlers are detached before Document is replaced and attached again afterwards; the
            // -= also keeps repeated changes from stacking duplicate subscriptions.
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;

            // Removemos os handlers antes de mudar o Document para não disparar "TextChanged" falso
            rtb.TextChanged -= Rtb_TextChanged;
            rtb.SelectionChanged -= Rtb_SelectionChanged;
            rtb.PreviewKeyDown -= Rtb_PreviewKeyDown;
            rtb.Loaded -= Rtb_Loaded;

            string newXaml = e.NewValue as string;

            // Null, empty or whitespace-only XAML starts a fresh document with one empty paragraph
            // instead of parsing.
            if (string.IsNullOrWhiteSpace(newXaml))
            {
                // Define uma fonte padrão para o texto novo
                var defaultFont = GetSelectedFontFamily(rtb) ?? SystemFonts.MessageFontFamily;
                // A font size of zero or less falls back to 12; for example SelectedFontSize 0
                // gives 12, while 16 is used as is.
                var defaultSize = GetSelectedFontSize(rtb) > 0 ? GetSelectedFontSize(rtb) : 12;
                var defaultColor = GetSelectedForeground(rtb) ?? Brushes.Black;

                // The same font, size and color are set on the run, the paragraph and the
                // document, so whichever element the caret ends up in inherits them.
                var p = new Paragraph(new Run("") { Foreground = defaultColor, FontFamily = defaultFont, FontSize = defaultSize });
                p.Foreground = defaultColor;
                p.FontFamily = defaultFont;
                p.FontSize = defaultSize;
                rtb.Document = new FlowDocument(p) { Foreground = defaultColor, FontFamily = defaultFont, FontSize = defaultSize };
            }
            else
            {
                // Parse errors and non-FlowDocument roots thrown by LoadFlowDocument are not
                // caught here and leave the handlers detached.
                rtb.Document = LoadFlowDocument(newXaml);
            }

            // Adiciona os handlers de volta
            rtb.TextChanged += Rtb_TextChanged;
            rtb.SelectionChanged += Rtb_SelectionChanged;
            rtb.PreviewKeyDown += Rtb_PreviewKeyDown;
            // Re-attaching Loaded lets Rtb_Loaded run again the next time the box is loaded after
            // a document change.
            rtb.Loaded += Rtb_Loaded;

            // Posiciona o cursor no fim e aplica o estilo de digitação após carregar o XAML
            rtb.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs at Background priority, after the new document has been installed, to move
                // the caret to the end and set the typing style there. The flag makes any
                // SelectionChanged raised by the caret move return early, so it does not overwrite
                // the Selected* values.
                SetIsUpdating(rtb, true);
                try
                {
                    var ts = EnsureTypingStyle(rtb);
                    rtb.CaretPosition = rtb.Document.ContentEnd;
                    ApplyTypingStyleTogether(rtb, ts);
                }
                finally { SetIsUpdating(rtb, false); }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Pushes every edit out through DocumentXaml. It does not test IsUpdating, so edits made
        /// by this class's own helpers are serialized as well.
        /// </summary>
        private static void Rtb_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is RichTextBox rtb)) return;

            try
            {
                SetIsUpdating(rtb, true);
                // XamlWriter.Save writes the full FlowDocument, including elements hosted in UI
                // containers such as the horizontal line and images.
                string output = XamlWriter.Save(rtb.Document);

                // Ajusta o XML para o Save/Load
                output = output.Replace(">{}", ">&#x200B;");

                // Each ">{}" written by the serializer is replaced by a character reference to a
                // zero-width space before the string is stored. The flag is set so that
                // OnDocumentXamlChanged ignores this write instead of reloading the document.
                rtb.SetValue(DocumentXamlProperty, output);
            }
            finally
            {
                SetIsUpdating(rtb, false);
            }
        }

        /// <summary>
        /// Parses the string through an XmlReader and casts the root to FlowDocument; a malformed
        /// string or a different root type throws to the caller.
        /// </summary>
        private static FlowDocument LoadFlowDocument(string xaml)
        {
            using (StringReader stringReader = new StringReader(xaml))
            using (XmlReader xmlReader = XmlReader.Create(stringReader))
            {
                return (FlowDocument)XamlReader.Load(xmlReader);
            }
        }

        public static Brush GetSelectedForeground(DependencyObject obj) => (Brush)obj.GetValue(SelectedForegroundProperty);
        public static void SetSelectedForeground(DependencyObject obj, Brush value) => obj.SetValue(SelectedForegroundProperty, value);

        /// <summary>
        /// Two-way by default with black as the default. Setting it from outside recolors the
        /// selection or the text typed next; Rtb_SelectionChanged writes it back when the selection
        /// has a single solid color.
        /// </summary>
        public static readonly DependencyProperty SelectedForegroundProperty =
            DependencyProperty.RegisterAttached("SelectedForeground", typeof(Brush), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedForegroundChanged));

        /// <summary>
        /// A null or non-brush value is ignored and the typing style keeps its previous color.
        /// </summary>
        private static void OnSelectedForegroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;
            var value = e.NewValue as Brush;
            if (value == null) return;

            SetIsUpdating(rtb, true);
            try
            {
                var ts = EnsureTypingStyle(rtb);
                ts.Foreground = value;
                ApplyTypingStyleTogether(rtb, ts);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        public static FontFamily GetSelectedFontFamily(DependencyObject obj) => (FontFamily)obj.GetValue(SelectedFontFamilyProperty);
        public static void SetSelectedFontFamily(DependencyObject obj, FontFamily value) => obj.SetValue(SelectedFontFamilyProperty, value);

        /// <summary>
        /// Defaults to the system message font; bound two-way like the other Selected* properties.
        /// </summary>
        public static readonly DependencyProperty SelectedFontFamilyProperty =
            DependencyProperty.RegisterAttached("SelectedFontFamily", typeof(FontFamily), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedFontFamilyChanged));

        /// <summary>
        /// Same flow as the foreground callback: a null family is ignored, otherwise it is stored
        /// in the typing style and applied at the caret or selection.
        /// </summary>
        private static void OnSelectedFontFamilyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;
            var value = e.NewValue as FontFamily;
            if (value == null) return;

            SetIsUpdating(rtb, true);
            try
            {
                var ts = EnsureTypingStyle(rtb);
                ts.FontFamily = value;
                ApplyTypingStyleTogether(rtb, ts);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        public static double GetSelectedFontSize(DependencyObject obj) => (double)obj.GetValue(SelectedFontSizeProperty);
        public static void SetSelectedFontSize(DependencyObject obj, double value) => obj.SetValue(SelectedFontSizeProperty, value);

        /// <summary>
        /// Defaults to 12.0. Values of zero or below are rejected by the callback and never reach
        /// the typing style.
        /// </summary>
        public static readonly DependencyProperty SelectedFontSizeProperty =
            DependencyProperty.RegisterAttached("SelectedFontSize", typeof(double), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedFontSizeChanged));

        private static void OnSelectedFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;
            // Rejects anything that is not a positive double; for example -1 or 0 leaves the
            // current typing size unchanged.
            if (!(e.NewValue is double size) || size <= 0) return;

            SetIsUpdating(rtb, true);
            try
            {
                var ts = EnsureTypingStyle(rtb);
                ts.FontSize = size;
                ApplyTypingStyleTogether(rtb, ts);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        /// <summary>
        /// Returns the box's typing style, creating it on first use from the current Selected*
        /// values with the same fallbacks as a new document. After creation it changes only through
        /// the three change callbacks, because Rtb_SelectionChanged writes Selected* values while
        /// the flag is set and those callbacks then return early.
        /// </summary>
        private static TypingStyle EnsureTypingStyle(RichTextBox rtb)
        {
            var ts = GetTypingStyle(rtb);
            if (ts == null)
            {
                ts = new TypingStyle
                {
                    FontFamily = GetSelectedFontFamily(rtb) ?? SystemFonts.MessageFontFamily,
                    FontSize = GetSelectedFontSize(rtb) > 0 ? GetSelectedFontSize(rtb) : 12,
                    Foreground = GetSelectedForeground(rtb) ?? Brushes.Black
                };
                SetTypingStyle(rtb, ts);
            }
            return ts;
        }

        /// <summary>
        /// Puts the typing style into effect. A non-empty selection is reformatted directly. With a
        /// bare caret, the style goes into an empty Run so that the characters typed next inherit
        /// it.
        /// </summary>
        private static void ApplyTypingStyleTogether(RichTextBox rtb, TypingStyle ts)
        {
            if (rtb == null || ts == null || rtb.Selection == null) return;

            // A null foreground in the style leaves the selection's color as it was, while family
            // and size are always applied.
            if (!rtb.Selection.IsEmpty)
            {
                rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, ts.FontFamily);
                rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, ts.FontSize);
                if (ts.Foreground != null)
                    rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, ts.Foreground);
            }
            else
            {
                // Reaproveita um Run vazio quando existir
                TextPointer caret = rtb.CaretPosition;
                // An empty Run already under the caret is reused, so repeated style changes at the
                // same spot do not pile up empty runs.
                bool applied = false;

                // Tenta aplicar no Run atual se estiver vazio
                if (caret.Parent is Run run && string.IsNullOrEmpty(run.Text))
                {
                    run.FontFamily = ts.FontFamily;
                    run.FontSize = ts.FontSize;
                    if (ts.Foreground != null) run.Foreground = ts.Foreground;
                    applied = true;
                }

                // Otherwise a new empty Run is created at the caret with the style, and the caret
                // is moved inside it. This only happens when the caret is within a paragraph;
                // elsewhere nothing is applied.
                if (!applied && caret.Paragraph != null)
                {
                    try
                    {
                        // Cria novo Run com os atributos certos
                        var newRun = new Run("", caret)
                        {
                            FontFamily = ts.FontFamily,
                            FontSize = ts.FontSize
                        };
                        if (ts.Foreground != null) newRun.Foreground = ts.Foreground;

                        // Move cursor para dentro do novo run
                        rtb.CaretPosition = newRun.ContentEnd;
                    }
                    catch
                    {
                        // If the Run cannot be inserted at this position, the style is applied to
                        // the empty selection instead.
                        rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, ts.FontFamily);
                        rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, ts.FontSize);
                        if (ts.Foreground != null) 
                            rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, ts.Foreground);
                    }
                }
            }

            // Garante o foco
            if (!rtb.IsKeyboardFocused)
                rtb.Focus();
        }

        public static string GetSelectionText(DependencyObject obj) => (string)obj.GetValue(SelectionTextProperty);
        public static void SetSelectionText(DependencyObject obj, string value) => obj.SetValue(SelectionTextProperty, value);

        /// <summary>
        /// Output only: it has no change callback, and Rtb_SelectionChanged fills it with the
        /// selected plain text, or an empty string.
        /// </summary>
        public static readonly DependencyProperty SelectionTextProperty =
            DependencyProperty.RegisterAttached("SelectionText", typeof(string), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Mirrors the selection's formatting into the bindable properties so that toolbars can
        /// show it.
        /// </summary>
        private static void Rtb_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (!(sender is RichTextBox rtb) || GetIsUpdating(rtb)) return;

            // Selection text is published before the null check, so it is cleared to an empty
            // string when there is no selection object.
            rtb.SetValue(SelectionTextProperty, rtb.Selection?.Text ?? "");
            if (rtb.Selection == null) return;

            try
            {
                SetIsUpdating(rtb, true);
                // GetPropertyValue returns DependencyProperty.UnsetValue when the range mixes
                // values, for example a selection spanning 10pt and 14pt text.
                var fontFamilyValue = rtb.Selection.GetPropertyValue(TextElement.FontFamilyProperty);
                var fontSizeValue = rtb.Selection.GetPropertyValue(TextElement.FontSizeProperty);
                var foregroundValue = rtb.Selection.GetPropertyValue(TextElement.ForegroundProperty);

                // Se estiver vazio ou misto, força o estilo de digitação atual no seletor
                if (fontFamilyValue == DependencyProperty.UnsetValue ||
                    fontSizeValue == DependencyProperty.UnsetValue ||
                    foregroundValue == DependencyProperty.UnsetValue)
                {
                    // For an empty selection with an undetermined value, the typing style is
                    // applied at the caret. A mixed non-empty selection changes nothing and the
                    // Selected* values keep their last state.
                    if (rtb.Selection.IsEmpty)
                    {
                        var ts = EnsureTypingStyle(rtb);
                        rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, ts.FontFamily);
                        rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, ts.FontSize);
                        if (ts.Foreground != null) rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, ts.Foreground);
                    }
                }
                else
                {
                    // Only determinate values are copied out, and only a SolidColorBrush for
                    // color. Because the flag is set, the change callbacks of these properties
                    // return early and do not reapply them.
                    if (fontFamilyValue is FontFamily ff) rtb.SetValue(SelectedFontFamilyProperty, ff);
                    if (fontSizeValue is double fs && fs > 0) rtb.SetValue(SelectedFontSizeProperty, fs);
                    if (foregroundValue is SolidColorBrush brush) rtb.SetValue(SelectedForegroundProperty, brush);
                }

                // Outside any table, the cell background reports Transparent and the border
                // reports Black, matching the defaults of those properties; the flag keeps their
                // callbacks from repainting anything.
                var cell = GetCurrentTableCell(rtb.CaretPosition);
                rtb.SetValue(SelectedCellBackgroundProperty, cell?.Background ?? Brushes.Transparent);
                var table = GetCurrentTable(rtb.CaretPosition);
                rtb.SetValue(SelectedTableBorderProperty, table?.BorderBrush ?? Brushes.Black);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        /// <summary>
        /// The style is read before the key is processed, and the event is not marked handled, so
        /// the RichTextBox still inserts the paragraph break itself.
        /// </summary>
        private static void Rtb_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && sender is RichTextBox rtb)
            {
                var family = GetSelectedFontFamily(rtb);
                var size = GetSelectedFontSize(rtb);
                var fg = GetSelectedForeground(rtb);

                // Deferred at Input priority so that it runs after the new paragraph exists and
                // the caret sits in it.
                rtb.Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetIsUpdating(rtb, true);
                    try
                    {
                        var caret = rtb.CaretPosition;
                        if (caret?.Paragraph != null)
                        {
                            // A new paragraph that is still blank is restyled as a whole, so it
                            // does not inherit formatting from the paragraph that was split.
                            var range = new TextRange(caret.Paragraph.ContentStart, caret.Paragraph.ContentEnd);
                            if (string.IsNullOrWhiteSpace(range.Text))
                            {
                                range.ApplyPropertyValue(TextElement.FontFamilyProperty, family);
                                range.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                                if (fg != null) range.ApplyPropertyValue(TextElement.ForegroundProperty, fg);
                            }
                        }

                        // The style is also set on the current selection, so the characters typed
                        // next use it.
                        rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, family);
                        rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                        if (fg != null) rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, fg);
                    }
                    finally { SetIsUpdating(rtb, false); }
                }), System.Windows.Threading.DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Detaches itself on its first run, so it acts once per load; OnDocumentXamlChanged
        /// attaches it again after each document change.
        /// </summary>
        private static void Rtb_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is RichTextBox rtb)) return;
            rtb.Loaded -= Rtb_Loaded;

            // Box-level FontFamily and FontSize are set synchronously so that an empty document
            // already shows the selected font before any text exists.
            var fam = GetSelectedFontFamily(rtb);
            var size = GetSelectedFontSize(rtb);
            var fg = GetSelectedForeground(rtb);

            // Garante visualmente a fonte mesmo vazio
            if (fam != null) rtb.FontFamily = fam;
            if (size > 0) rtb.FontSize = size;

            // Foca e aplica o estilo depois que o carregamento terminar
            rtb.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred to ContextIdle so the focus and the selection formatting are applied
                // after loading has finished.
                SetIsUpdating(rtb, true);
                try
                {
                    if (!rtb.IsKeyboardFocused) rtb.Focus();
                    if (fam != null) rtb.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, fam);
                    if (size > 0) rtb.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
                    if (fg != null) rtb.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, fg);
                }
                finally { SetIsUpdating(rtb, false); }
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        public static Brush GetSelectedCellBackground(DependencyObject obj) => (Brush)obj.GetValue(SelectedCellBackgroundProperty);
        public static void SetSelectedCellBackground(DependencyObject obj, Brush value) => obj.SetValue(SelectedCellBackgroundProperty, value);

        /// <summary>
        /// Two-way; the callback paints every cell covered by the current selection.
        /// Rtb_SelectionChanged reports the caret's cell background here.
        /// </summary>
        public static readonly DependencyProperty SelectedCellBackgroundProperty =
            DependencyProperty.RegisterAttached("SelectedCellBackground", typeof(Brush), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnCellBackgroundChanged));

        /// <summary>
        /// A value that is not a Brush is ignored; outside a table GetSelectedCells returns an
        /// empty list and nothing changes.
        /// </summary>
        private static void OnCellBackgroundChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;
            if (!(e.NewValue is Brush value)) return;

            SetIsUpdating(rtb, true);
            try
            {
                var cells = GetSelectedCells(rtb);
                foreach (var cell in cells) cell.Background = value;
            }
            finally { SetIsUpdating(rtb, false); }
        }

        public static Brush GetSelectedTableBorder(DependencyObject obj) => (Brush)obj.GetValue(SelectedTableBorderProperty);
        public static void SetSelectedTableBorder(DependencyObject obj, Brush value) => obj.SetValue(SelectedTableBorderProperty, value);

        /// <summary>
        /// Two-way; the callback recolors the table containing the caret and all of its cells.
        /// </summary>
        public static readonly DependencyProperty SelectedTableBorderProperty =
            DependencyProperty.RegisterAttached("SelectedTableBorder", typeof(Brush), typeof(RichTextBoxAssist),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTableBorderChanged));

        private static void OnTableBorderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is RichTextBox rtb) || GetIsUpdating(rtb)) return;
            if (!(e.NewValue is Brush value)) return;

            SetIsUpdating(rtb, true);
            try
            {
                var table = GetCurrentTable(rtb.CaretPosition);
                if (table != null)
                {
                    table.BorderBrush = value;
                    // Walks every row group here, unlike the grid map, which only reads the first
                    // one.
                    foreach (TableRowGroup rg in table.RowGroups)
                        foreach (TableRow row in rg.Rows)
                            foreach (TableCell cell in row.Cells)
                                cell.BorderBrush = value;
                }
            }
            finally { SetIsUpdating(rtb, false); }
        }

        // ==========================================================
        // TABLE HELPERS - GRID MAPPING SYSTEM (para tabelas com merge)
        // ==========================================================

        private class CellInfo
        {
            public TableCell Cell;
            public int RowIndex;
            public int VisualColIndex;
            /// <summary>
            /// Spans are read live from the TableCell, so once a cell's span is changed, any map
            /// built earlier reports the new span while its indices stay as they were.
            /// </summary>
            public int RowSpan => Cell.RowSpan;
            public int ColSpan => Cell.ColumnSpan;
        }

        /// <summary>
        /// Constrói um mapa lógico da tabela, simulando as posições reais na grade
        /// </summary>
        private static List<CellInfo> BuildTableMap(Table table)
        {
            // A table with no row groups yields an empty map, and every caller then finds no cell
            // and does nothing.
            var map = new List<CellInfo>();
            if (table == null || table.RowGroups.Count == 0) return map;

            var occupied = new HashSet<(int row, int col)>();
            // Only the first TableRowGroup is mapped; rows in any later group get no entries.
            var rows = table.RowGroups[0].Rows;

            for (int r = 0; r < rows.Count; r++)
            {
                var curr = rows[r];
                int currentCol = 0;

                // Each cell takes the first visual column not already claimed by a row span from
                // above. For example, if row 0 holds A (RowSpan 2) and B, and row 1 holds C, then
                // A is at column 0, B at column 1, and C skips the occupied (1,0) and lands at
                // column 1.
                foreach (var cell in curr.Cells)
                {
                    while (occupied.Contains((r, currentCol))) currentCol++;

                    var info = new CellInfo
                    {
                        Cell = cell,
                        RowIndex = r,
                        VisualColIndex = currentCol
                    };
                    map.Add(info);

                    // Marks every grid slot the cell covers, including rows below it, so that
                    // later rows skip those columns.
                    for (int i = 0; i < cell.RowSpan; i++)
                        for (int j = 0; j < cell.ColumnSpan; j++)
                            occupied.Add((r + i, currentCol + j));

                    // Column spans move the cursor as well; a cell with ColumnSpan 3 at column 0
                    // puts the next cell at column 3.
                    currentCol += cell.ColumnSpan;
                }
            }
            return map;
        }

        /// <summary>
        /// Walks up through TextElement parents and returns the nearest enclosing TableCell, the
        /// innermost one in nested tables. It stops at the first parent that is not a TextElement
        /// and returns null when there is none.
        /// </summary>
        private static TableCell GetCurrentTableCell(TextPointer pointer)
        {
            var parent = pointer?.Parent as TextElement;
            while (parent != null)
            {
                if (parent is TableCell cell) return cell;
                parent = parent.Parent as TextElement;
            }
            return null;
        }

        /// <summary>
        /// Same upward walk, returning the nearest enclosing Table or null.
        /// </summary>
        private static Table GetCurrentTable(TextPointer pointer)
        {
            var parent = pointer?.Parent as TextElement;
            while (parent != null)
            {
                if (parent is Table table) return table;
                parent = parent.Parent as TextElement;
            }
            return null;
        }

        /// <summary>
        /// Algoritmo que expande a seleção para incluir todas as células afetadas
        /// </summary>
        private static List<TableCell> GetSelectedCells(RichTextBox rtb)
        {
            // Turns the text selection into a rectangular block of cells, widening it until no
            // merged cell sticks out, and returns each cell in it once.
            var selected = new List<TableCell>();
            if (rtb == null) return selected;

            var start = rtb.Selection.Start;
            var end = rtb.Selection.End;

            if (!rtb.Selection.IsEmpty)
            {
                // A selection that ends at the very start of a cell is pulled back one insertion
                // position, so that the next cell is not included, unless that would move the end
                // to or before the start.
                var prev = end.GetNextInsertionPosition(LogicalDirection.Backward);
                if (prev != null && prev.CompareTo(start) > 0)
                    end = prev;
            }

            var startCell = GetCurrentTableCell(start);
            var endCell = GetCurrentTableCell(end);

            // An end outside any cell falls back to the start cell. A start outside a table, or
            // ends in different tables, yields an empty list.
            if (startCell == null) return selected;
            if (endCell == null) endCell = startCell;

            var table = GetCurrentTable(startCell.ContentStart);
            if (table == null || GetCurrentTable(endCell.ContentStart) != table)
                return selected;

            var map = BuildTableMap(table);

            var cellStartInfo = map.Find(x => x.Cell == startCell);
            var cellEndInfo = map.Find(x => x.Cell == endCell);
            if (cellStartInfo == null || cellEndInfo == null) return selected;

            // The first box is the smallest rectangle covering both end cells including their
            // spans; for example (0,0) and (1,2) with span 1 give rows 0..1 and columns 0..2.
            int minRow = Math.Min(cellStartInfo.RowIndex, cellEndInfo.RowIndex);
            int maxRow = Math.Max(cellStartInfo.RowIndex + cellStartInfo.RowSpan - 1,
                                   cellEndInfo.RowIndex + cellEndInfo.RowSpan - 1);
            int minCol = Math.Min(cellStartInfo.VisualColIndex, cellEndInfo.VisualColIndex);
            int maxCol = Math.Max(cellStartInfo.VisualColIndex + cellStartInfo.ColSpan - 1,
                                   cellEndInfo.VisualColIndex + cellEndInfo.ColSpan - 1);

            // Repeats until a full pass changes nothing. Any cell that overlaps the rectangle but
            // sticks out of it widens the bounds; for example a cell at row 1, column 2 with
            // ColumnSpan 2 pushes the right edge to 3. The bounds only grow and cannot exceed the
            // table, so the loop ends.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var info in map)
                {
                    bool overlapsRows = info.RowIndex <= maxRow && (info.RowIndex + info.RowSpan - 1) >= minRow;
                    bool overlapsCols = info.VisualColIndex <= maxCol && (info.VisualColIndex + info.ColSpan - 1) >= minCol;

                    if (overlapsRows && overlapsCols)
                    {
                        if (info.RowIndex < minRow) { minRow = info.RowIndex; changed = true; }
                        if (info.RowIndex + info.RowSpan - 1 > maxRow) { maxRow = info.RowIndex + info.RowSpan - 1; changed = true; }
                        if (info.VisualColIndex < minCol) { minCol = info.VisualColIndex; changed = true; }
                        if (info.VisualColIndex + info.ColSpan - 1 > maxCol) { maxCol = info.VisualColIndex + info.ColSpan - 1; changed = true; }
                    }
                }
            }

            // Only cells lying wholly inside the final rectangle are returned; after the expansion
            // that is every overlapping cell.
            foreach (var info in map)
            {
                if (info.RowIndex >= minRow && (info.RowIndex + info.RowSpan - 1) <= maxRow &&
                    info.VisualColIndex >= minCol && (info.VisualColIndex + info.ColSpan - 1) <= maxCol)
                {
                    if (!selected.Contains(info.Cell))
                        selected.Add(info.Cell);
                }
            }
            return selected;
        }

        /// <summary>
        /// Merges the selected cells into the top-left one, which keeps its content, then gains the
        /// others' content and the spans of the whole block. It needs a non-empty selection that
        /// covers at least two cells.
        /// </summary>
        public static void MergeSelectedCells(RichTextBox rtb)
        {
            if (rtb == null || rtb.Selection.IsEmpty) return;

            var selectedCells = GetSelectedCells(rtb);
            if (selectedCells.Count <= 1) return;

            var table = GetCurrentTable(selectedCells[0].ContentStart);
            if (table == null) return;

            SetIsUpdating(rtb, true);
            try
            {
                var map = BuildTableMap(table);
                var selectedInfos = new List<CellInfo>();
                
                foreach (var cell in selectedCells)
                {
                    var i = map.Find(x => x.Cell == cell);
                    if (i != null) selectedInfos.Add(i);
                }

                // Row-major order, so the first entry is the top-left cell that survives.
                selectedInfos.Sort((a, b) => {
                    int c = a.RowIndex.CompareTo(b.RowIndex);
                    return c == 0 ? a.VisualColIndex.CompareTo(b.VisualColIndex) : c;
                });

                var masterInfo = selectedInfos[0];
                var master = masterInfo.Cell;
                int startRow = masterInfo.RowIndex;
                int startVisCol = masterInfo.VisualColIndex;

                // The far edges come from the furthest extent of any selected cell, including its
                // spans.
                int maxRow = startRow;
                int maxVisCol = startVisCol;
                foreach (var info in selectedInfos)
                {
                    if (info.RowIndex + info.RowSpan - 1 > maxRow) maxRow = info.RowIndex + info.RowSpan - 1;
                    if (info.VisualColIndex + info.ColSpan - 1 > maxVisCol) maxVisCol = info.VisualColIndex + info.ColSpan - 1;
                }

                for (int i = 1; i < selectedInfos.Count; i++)
                {
                    var victim = selectedInfos[i].Cell;
                    // Blocks are copied into a list and the victim's collection is cleared before
                    // any are added to the master, so each block has left its old parent first.
                    var blocks = new List<Block>(victim.Blocks);
                    victim.Blocks.Clear();

                    foreach (var b in blocks)
                    {
                        if (b is Paragraph p)
                        {
                            var r = new TextRange(p.ContentStart, p.ContentEnd);
                            // Blank paragraphs from absorbed cells are dropped so the merged cell
                            // does not collect empty lines; other block types are always kept.
                            if (string.IsNullOrWhiteSpace(r.Text)) continue;
                            master.Blocks.Add(p);
                        }
                        else master.Blocks.Add(b);
                    }

                    // Removing the victim from its row leaves the master's new spans to cover that
                    // grid space.
                    if (victim.Parent is TableRow vr) vr.Cells.Remove(victim);
                }

                // For example, merging the four cells of a 2x2 block starting at (0,0) gives
                // RowSpan 2 and ColumnSpan 2.
                master.RowSpan = maxRow - startRow + 1;
                master.ColumnSpan = maxVisCol - startVisCol + 1;

                rtb.CaretPosition = master.ContentEnd;
                rtb.Focus();
            }
            catch (Exception ex)
            {
                // Any failure while restructuring is shown in a message box rather than thrown to
                // the caller, and the flag is still cleared in finally.
                MessageBox.Show("Erro interno ao mesclar: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                SetIsUpdating(rtb, false);
            }
        }

        /// <summary>
        /// Replaces the selection with the text and leaves the caret after it. An empty string is
        /// allowed here and simply removes the selected content.
        /// </summary>
        public static void InsertAtCaret(RichTextBox rtb, string text)
        {
            if (rtb == null || text == null) return;
            rtb.Focus();
            rtb.Selection.Text = text;
            rtb.CaretPosition = rtb.Selection.End;
        }

        /// <summary>
        /// Same as InsertAtCaret, except that an empty string returns without touching the
        /// selection.
        /// </summary>
        public static void InsertTextAtCaret(RichTextBox rtb, string text)
        {
            if (rtb == null || string.IsNullOrEmpty(text)) return;
            rtb.Focus();
            rtb.Selection.Text = text;
            rtb.CaretPosition = rtb.Selection.End;
        }

        /// <summary>
        /// Adds a 1-pixel gray line after the caret's paragraph, followed by a new empty paragraph
        /// that takes the caret; nothing happens when the caret is not in a paragraph.
        /// </summary>
        public static void InsertHorizontalLine(RichTextBox rtb)
        {
            if (rtb == null) return;
            var currentParagraph = rtb.CaretPosition.Paragraph;
            if (currentParagraph != null)
            {
                var lineContainer = new BlockUIContainer(new Border
                {
                    Height = 1,
                    Background = Brushes.Gray,
                    Margin = new Thickness(0, 10, 0, 10),
                    Tag = "HorizontalLine"
                });

                // The Border is tagged "HorizontalLine" so the hosted element can be recognized
                // later.
                currentParagraph.SiblingBlocks.InsertAfter(currentParagraph, lineContainer);

                // The new paragraph carries the Selected* font, size and color, so typing below
                // the line continues in the current style.
                var newParagraph = new Paragraph(new Run(""));
                var family = GetSelectedFontFamily(rtb);
                var size = GetSelectedFontSize(rtb);
                var fg = GetSelectedForeground(rtb);
                if (family != null) newParagraph.FontFamily = family;
                if (size > 0) newParagraph.FontSize = size;
                if (fg != null) newParagraph.Foreground = fg;

                lineContainer.SiblingBlocks.InsertAfter(lineContainer, newParagraph);
                rtb.CaretPosition = newParagraph.ContentStart;
                if (!rtb.IsKeyboardFocused) rtb.Focus();
            }
        }

        /// <summary>
        /// Builds a rows by columns grid of empty bordered cells in a single row group and puts it
        /// at the caret; zero or negative sizes do nothing.
        /// </summary>
        public static void InsertTable(RichTextBox rtb, int rows, int columns)
        {
            if (rtb == null || rows <= 0 || columns <= 0) return;
            var borderBrush = GetSelectedTableBorder(rtb) ?? Brushes.Black;

            var table = new Table
            {
                CellSpacing = 0,
                BorderThickness = new Thickness(1),
                BorderBrush = borderBrush,
                Margin = new Thickness(0, 10, 0, 10)
            };

            // One TableColumn per column; InsertTableRow later takes this count as the grid width.
            for (int i = 0; i < columns; i++) table.Columns.Add(new TableColumn());

            var group = new TableRowGroup();
            table.RowGroups.Add(group);

            for (int i = 0; i < rows; i++)
            {
                var r = new TableRow();
                for (int j = 0; j < columns; j++)
                {
                    var cell = new TableCell(new Paragraph(new Run("")))
                    {
                        BorderThickness = new Thickness(1),
                        BorderBrush = borderBrush,
                        Padding = new Thickness(5)
                    };
                    r.Cells.Add(cell);
                }
                group.Rows.Add(r);
            }

            // The table goes before the caret's paragraph, which may itself be inside a table
            // cell, giving a nested table. Without a paragraph, it is appended to the document.
            var current = rtb.CaretPosition.Paragraph;
            if (current != null)
            {
                current.SiblingBlocks.InsertBefore(current, table);
                // A blank paragraph at the caret is removed, so inserting on an empty line
                // replaces that line with the table.
                if (string.IsNullOrWhiteSpace(new TextRange(current.ContentStart, current.ContentEnd).Text))
                    current.SiblingBlocks.Remove(current);
            }
            else rtb.Document.Blocks.Add(table);

            // An empty paragraph after the table leaves a place to type below it.
            var after = new Paragraph(new Run(""));
            table.SiblingBlocks.InsertAfter(table, after);

            // The caret is moved into the first cell's paragraph.
            var firstCell = group.Rows[0].Cells[0];
            rtb.CaretPosition = ((Paragraph)firstCell.Blocks.FirstBlock).ContentStart;
            if (!rtb.IsKeyboardFocused) rtb.Focus();
        }

        /// <summary>
        /// Loads an image from an absolute path or URI and inlines it at the caret, scaled down to
        /// a width of 200.
        /// </summary>
        public static void InsertImage(RichTextBox rtb, string filePath)
        {
            if (rtb == null || string.IsNullOrWhiteSpace(filePath)) return;
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage(new Uri(filePath, UriKind.Absolute));
                // Only images wider than 200 are scaled, keeping the aspect ratio: 800x600 becomes
                // 200x150, while 150x100 stays as is.
                double maxWidth = 200;
                double width = bitmap.PixelWidth;
                double height = bitmap.PixelHeight;
                if (width > maxWidth)
                {
                    height = (maxWidth / width) * height;
                    width = maxWidth;
                }

                // The source path is kept in Tag alongside the hosted Image.
                var image = new Image { Source = bitmap, Width = width, Height = height, Tag = filePath };
                var pointer = rtb.CaretPosition;

                // Inside a paragraph the image is inlined at the caret, and the caret moves past
                // it; otherwise it gets its own paragraph at the document end.
                if (pointer.Paragraph != null)
                {
                    var inlineContainer = new InlineUIContainer(image, pointer);
                    rtb.CaretPosition = inlineContainer.ElementEnd;
                }
                else
                {
                    var para = new Paragraph(new InlineUIContainer(image));
                    rtb.Document.Blocks.Add(para);
                    rtb.CaretPosition = para.ContentEnd;
                }
                if (!rtb.IsKeyboardFocused) rtb.Focus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao carregar imagem: " + ex.Message, "Erro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Adds an empty row below the caret's row, stretching any cell that spans across that
        /// boundary instead of giving it a new cell.
        /// </summary>
        public static void InsertTableRow(RichTextBox rtb)
        {
            if (rtb == null) return;
            var curCell = GetCurrentTableCell(rtb.CaretPosition);
            if (curCell == null || !(curCell.Parent is TableRow curRow)) return;
            var table = GetCurrentTable(curCell.ContentStart);
            if (table == null || table.RowGroups.Count == 0) return;

            var group = table.RowGroups[0];
            int rowIdx = group.Rows.IndexOf(curRow);
            if (rowIdx < 0) return;

            SetIsUpdating(rtb, true);
            try
            {
                var map = BuildTableMap(table);
                int insertIdx = rowIdx + 1;

                var affected = new HashSet<TableCell>();
                foreach (var info in map)
                {
                    // Cells starting at or above the current row and reaching the row below it
                    // grow by one row. For example, a cell on row 0 with RowSpan 2, with a row
                    // inserted after row 0, becomes RowSpan 3.
                    bool vertical = info.RowIndex <= rowIdx && (info.RowIndex + info.RowSpan - 1) >= insertIdx;
                    if (vertical) affected.Add(info.Cell);
                }

                foreach (var c in affected) c.RowSpan += 1;

                var newRow = new TableRow();
                var borderBrush = table.BorderBrush ?? Brushes.Black;

                // Columns covered by such spanning cells get no new cell; with 3 columns and one
                // spanning cell of ColumnSpan 1, the new row gets 2 cells.
                int colCount = table.Columns.Count;
                int spanningCols = 0;
                foreach (var info in map)
                    if (info.RowIndex < insertIdx && (info.RowIndex + info.RowSpan - 1) >= insertIdx)
                        spanningCols += info.ColSpan;

                for (int c = 0; c < colCount - spanningCols; c++)
                    newRow.Cells.Add(new TableCell(new Paragraph(new Run("")))
                    {
                        BorderThickness = new Thickness(1),
                        BorderBrush = borderBrush,
                        Padding = new Thickness(5)
                    });

                // The spans are set before the row is inserted; both rely on the map built before
                // this change.
                group.Rows.Insert(insertIdx, newRow);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        /// <summary>
        /// Removes the caret's row; a cell that starts there with RowSpan above 1 moves down to the
        /// next row instead of being lost.
        /// </summary>
        public static void DeleteTableRow(RichTextBox rtb)
        {
            if (rtb == null) return;
            var curCell = GetCurrentTableCell(rtb.CaretPosition);
            if (curCell == null || !(curCell.Parent is TableRow row)) return;
            var table = GetCurrentTable(curCell.ContentStart);
            if (table == null || table.RowGroups.Count == 0) return;

            var group = table.RowGroups[0];
            // The last remaining row of the first group is never deleted.
            if (group.Rows.Count <= 1) return;

            SetIsUpdating(rtb, true);
            try
            {
                int rowIdx = group.Rows.IndexOf(row);
                var map = BuildTableMap(table);

                foreach (var info in map)
                {
                    // Every multi-row cell that covers the deleted row loses one row of span.
                    if (info.RowSpan > 1 && info.RowIndex <= rowIdx && (info.RowIndex + info.RowSpan - 1) >= rowIdx)
                    {
                        info.Cell.RowSpan -= 1;
                        if (info.RowIndex == rowIdx)
                        {
                            row.Cells.Remove(info.Cell);
                            var nextRow = group.Rows[rowIdx + 1];
                            // The moved cell's position in the next row is the number of that
                            // row's cells lying to its left in the grid map, which keeps the
                            // physical order in step with the visual columns.
                            int pos = nextRow.Cells.Count(nc => map.Find(m => m.Cell == nc).VisualColIndex < info.VisualColIndex);
                            nextRow.Cells.Insert(pos, info.Cell);
                        }
                    }
                }

                // The row is removed only after its spanning cells have been moved out.
                group.Rows.Remove(row);
            }
            finally { SetIsUpdating(rtb, false); }
        }

        /// <summary>
        /// Adds a column to the right of the caret's cell, widening cells that straddle that edge
        /// rather than giving their rows a new cell.
        /// </summary>
        public static void InsertTableColumn(RichTextBox rtb)
        {
            if (rtb == null) return;
            var cell = GetCurrentTableCell(rtb.CaretPosition);
            if (cell == null) return;
            var table = GetCurrentTable(cell.ContentStart);
            if (table == null || table.RowGroups.Count == 0) return;

            SetIsUpdating(rtb, true);
            try
            {
                var map = BuildTableMap(table);
                var info = map.Find(x => x.Cell == cell);
                if (info == null) return;

                // The insert position is one past the cell's right edge; a cell at column 1 with
                // ColumnSpan 1 gives position 2.
                int insertVisIdx = info.VisualColIndex + info.ColSpan;

                var affected = new HashSet<TableCell>();
                foreach (var i in map)
                {
                    // Cells starting left of the position and reaching it grow by one; a cell
                    // covering columns 1..2 with insert position 2 becomes ColumnSpan 3.
                    bool horizontal = i.VisualColIndex < insertVisIdx && (i.VisualColIndex + i.ColSpan - 1) >= insertVisIdx;
                    if (horizontal) affected.Add(i.Cell);
                }

                foreach (var c in affected) c.ColumnSpan += 1;

                // One TableColumn definition is appended regardless of where the grid column goes.
                table.Columns.Add(new TableColumn());

                var borderBrush = table.BorderBrush ?? Brushes.Black;
                foreach (TableRow row in table.RowGroups[0].Rows)
                {
                    // The new cell goes after the first cell whose right boundary reaches the
                    // insert position, or at the end of the row when none does.
                    int targetPhysicalIdx = row.Cells.Count;

                    for (int i = 0; i < row.Cells.Count; i++)
                    {
                        var c = row.Cells[i];
                        var ci = map.Find(x => x.Cell == c);
                        if (ci != null && ci.VisualColIndex + ci.ColSpan >= insertVisIdx)
                        {
                            targetPhysicalIdx = i + 1;
                            break;
                        }
                    }

                    int rowPos = table.RowGroups[0].Rows.IndexOf(row);
                    // Rows covered by a widened cell get no new cell, since that cell already
                    // fills the new grid position.
                    if (!affected.Any(c => { var mi = map.Find(m => m.Cell == c); return rowPos >= mi.RowIndex && rowPos <= mi.RowIndex + mi.RowSpan - 1; }))
                        row.Cells.Insert(targetPhysicalIdx, new TableCell(new Paragraph(new Run("")))
                        {
                            BorderThickness = new Thickness(1),
                            BorderBrush = borderBrush,
                            Padding = new Thickness(5)
                        });
                }
            }
            finally { SetIsUpdating(rtb, false); }
        }

        /// <summary>
        /// Removes the grid column where the caret's cell starts; tables with a single column are
        /// left unchanged.
        /// </summary>
        public static void DeleteTableColumn(RichTextBox rtb)
        {
            if (rtb == null) return;
            var cell = GetCurrentTableCell(rtb.CaretPosition);
            if (cell == null) return;
            var table = GetCurrentTable(cell.ContentStart);
            if (table == null || table.Columns.Count <= 1) return;

            SetIsUpdating(rtb, true);
            try
            {
                var map = BuildTableMap(table);
                var info = map.Find(x => x.Cell == cell);
                if (info == null) return;

                int visIdx = info.VisualColIndex;
                // Spans are copied first because CellInfo reads ColumnSpan live. Without the copy,
                // a cell shrunk from 2 to 1 in the next loop would then look like a single-column
                // cell and be removed.
                var originalSpans = map.ToDictionary(x => x.Cell, x => x.ColSpan);

                foreach (var i in map)
                {
                    // Multi-column cells that cover the column lose one column of span but stay in
                    // place.
                    if (i.ColSpan > 1 && i.VisualColIndex <= visIdx && (i.VisualColIndex + i.ColSpan - 1) >= visIdx)
                        i.Cell.ColumnSpan -= 1;
                }

                foreach (var i in map)
                {
                    // Only cells that started in the column with an original span of 1 are removed
                    // from their rows.
                    if (i.VisualColIndex == visIdx && originalSpans[i.Cell] == 1)
                    {
                        if (i.Cell.Parent is TableRow r) r.Cells.Remove(i.Cell);
                    }
                }

                // The last TableColumn definition is dropped so that the column count goes down by
                // one.
                table.Columns.RemoveAt(table.Columns.Count - 1);
            }
            finally { SetIsUpdating(rtb, false); }
        }
    }
}

/*
 * Adds a bindable Document attached property, because RichTextBox.Document is a plain CLR property
 * and cannot be set by data binding on its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FenlaTix.Tools.SurfaceReport.View
{
    public static class RichTextBoxHelper
    {
        /// <summary>
        /// Binds two-way by default, but the change callback only pushes values from the property
        /// into the control.
        /// </summary>
        public static readonly DependencyProperty DocumentProperty =
            DependencyProperty.RegisterAttached(
                "Document",
                typeof(FlowDocument),
                typeof(RichTextBoxHelper),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnDocumentChanged));

        public static FlowDocument GetDocument(DependencyObject obj)
            => (FlowDocument)obj.GetValue(DocumentProperty);

        public static void SetDocument(DependencyObject obj, FlowDocument value)
            => obj.SetValue(DocumentProperty, value);

        private static void OnDocumentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var rtb = d as RichTextBox;
            // On anything other than a RichTextBox, the value is stored and otherwise ignored.
            if (rtb == null) return;

            var doc = e.NewValue as FlowDocument;
            // A null value gives the box a fresh empty document rather than leaving it with none.
            if (doc != null)
                rtb.Document = doc;
            else
                rtb.Document = new FlowDocument();
        }
    }
}

/*
 * Lets the view model act on a RichTextBox without binding to it. The view attaches the box, then
 * each call edits at its caret or selection and hands keyboard focus back to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FenlaTix.Tools.SurfaceReport.ViewModel
{
    public sealed class RichTextBoxBridge
    {
        private RichTextBox _rtb;

        public void Attach(RichTextBox rtb) => _rtb = rtb;

        public void InsertText(string text)
        {
            // Every method returns silently until Attach has run.
            if (_rtb == null) return;
            _rtb.CaretPosition.InsertTextInRun(text);
            _rtb.Focus();
        }

        public void ToggleBold()
        {
            if (_rtb == null) return;
            EditingCommands.ToggleBold.Execute(null, _rtb);
            _rtb.Focus();
        }

        public void ToggleItalic()
        {
            if (_rtb == null) return;
            EditingCommands.ToggleItalic.Execute(null, _rtb);
            _rtb.Focus();
        }

        public void Align(TextAlignment alignment)
        {
            if (_rtb == null) return;

            // Only the paragraph at the selection start changes, even when the selection spans
            // several paragraphs.
            var para = _rtb.Selection.Start.Paragraph ?? _rtb.CaretPosition.Paragraph;
            if (para != null)
                para.TextAlignment = alignment;

            _rtb.Focus();
        }
    }
}

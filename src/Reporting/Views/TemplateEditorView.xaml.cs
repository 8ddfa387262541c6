/*
 * Code-behind for the template editor: it shows the view model's FlowDocument in the rich text box
 * and sends the chosen token to the view model's command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Reporting.Models;
using Reporting.ViewModels;

namespace Reporting.Views
{
    public partial class TemplateEditorView : UserControl
    {
        public TemplateEditorView()
        {
            InitializeComponent();

            // If DataContext is not a TemplateEditorViewModel when the control loads, the editor
            // keeps its current document.
            this.Loaded += (_, __) =>
            {
                if (DataContext is TemplateEditorViewModel vm)
                {
                    EditorRichTextBox.Document = vm.Document;
                }
            };
        }

        /// <summary>Puts the token chosen in the tree at the editor's caret.</summary>
        private void OnInsertToken(object sender, RoutedEventArgs e)
        {
            // Does nothing without both the view model and a selected TemplateToken; the
            // RichTextBox is passed so the command can use its caret.
            if (DataContext is TemplateEditorViewModel vm && TokensTree.SelectedItem is TemplateToken token)
                vm.InsertTokenAtCaretCommand.Execute(Tuple.Create(token, EditorRichTextBox));
        }
    }
}

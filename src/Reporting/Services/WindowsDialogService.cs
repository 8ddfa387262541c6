using System.Diagnostics;
using IO = System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Reporting.Services
{
    /// <summary>
    /// Serviço de diálogos nativos do Windows.
    /// Implementação concreta de IDialogService usada pelas ferramentas.
    /// </summary>
    public class WindowsDialogService : IDialogService
    {
        /// <summary>
        /// Shows a single-button warning box; every button-only box here blocks until the user
        /// closes it.
        /// </summary>
        public void ShowWarning(string message, string title = "Aviso")
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowError(string message, string title = "Erro")
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowSuccess(string message, string title = "Sucesso")
        {
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Returns true only when OK is pressed; Cancel, Escape or closing the box all count as a
        /// no.
        /// </summary>
        public bool AskQuestion(string message, string title)
        {
            var result = MessageBox.Show(message, title, MessageBoxButton.OKCancel, MessageBoxImage.Question);
            return result == MessageBoxResult.OK;
        }

        /// <summary>
        /// Returns the chosen full path, or null if the user cancels; AddExtension appends
        /// defaultExt when the typed name has none.
        /// </summary>
        public string ShowSaveFileDialog(string title, string filter, string defaultExt, string fileName, string initialDir = null)
        {
            var dlg = new SaveFileDialog
            {
                Title = title,
                Filter = filter,
                DefaultExt = defaultExt,
                FileName = fileName,
                AddExtension = true
            };

            // Define o diretório inicial se fornecido; caso contrário, deixa o Windows
            // usar o último diretório acessado ou o diretório padrão.
            if (!string.IsNullOrEmpty(initialDir))
                dlg.InitialDirectory = initialDir;

            // ShowDialog returns a nullable bool, so comparing with true treats both false and
            // null as cancel.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Returns the selected path, or null on cancel; the file is only chosen, never opened
        /// here.
        /// </summary>
        public string ShowOpenFileDialog(string title, string filter, string defaultExt, string initialDir = null)
        {
            var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = filter,
                DefaultExt = defaultExt
            };

            // Define o diretório inicial se fornecido; caso contrário, deixa o Windows
            // usar o último diretório acessado ou o diretório padrão.
            if (!string.IsNullOrEmpty(initialDir))
                dlg.InitialDirectory = initialDir;

            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Opens Explorer on the file's parent folder; a root path or bare name yields no folder
        /// and nothing is started.
        /// </summary>
        public void OpenFolder(string filePath)
        {
            string folder = IO.Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(folder))
                Process.Start("explorer.exe", folder);
        }
    }
}

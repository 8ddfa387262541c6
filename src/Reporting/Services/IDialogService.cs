/*
 * Abstracts user interaction: warning, error and success messages, a yes/no question returning a
 * bool, save and open file pickers returning a path, and opening a folder.
 */
namespace Reporting.Services
{
    public interface IDialogService
    {
        void ShowWarning(string message, string title = "Aviso");
        void ShowError(string message, string title = "Erro");
        void ShowSuccess(string message, string title = "Sucesso");
        bool AskQuestion(string message, string title);
        string ShowSaveFileDialog(string title, string filter, string defaultExt, string fileName, string initialDir = null);
        string ShowOpenFileDialog(string title, string filter, string defaultExt, string initialDir = null);
        void OpenFolder(string filePath);
    }
}

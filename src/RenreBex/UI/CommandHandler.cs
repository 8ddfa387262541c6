/*
 * Adapts a ribbon button click to AutoCAD by sending the stored command name to the active
 * document's command line; the command is always reported as executable.
 */
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Windows.Input;

namespace RenreBex.UI
{
    internal class CommandHandler : ICommand
    {
        private readonly string _command;

        public CommandHandler(string command)
        {
            _command = command;
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // The trailing space submits the command; nothing is sent if no document is active.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Flags: activate the document, don't wrap up an inactive one, echo the command.
            doc.SendStringToExecute(_command + " ", true, false, true);
        }
    }
}

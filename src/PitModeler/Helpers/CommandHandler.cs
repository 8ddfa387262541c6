/*
 * Wraps an AutoCAD command name as an always-enabled WPF ICommand; Execute types the name into the
 * active document's command line with a trailing space, which submits it.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Windows.Input;

namespace PitModeler.Helpers
{
    class CommandHandler : ICommand
    {
        private readonly string _command;

        public CommandHandler(string command)
        {
            _command = command;
        }

        public bool CanExecute(object parameter) => true;
        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(_command + " ", true, false, true);
        }
    }
}

/*
 * Wraps an AutoCAD command name as a WPF ICommand that is always enabled and sends that name to
 * the active drawing when executed.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Input;

namespace FenlaTix.Helpers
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
            // The appended space acts as Enter at the command line, so the command runs instead of
            // waiting for more input.
            Application.DocumentManager.MdiActiveDocument.SendStringToExecute(_command + " ", true, false, true);
        }
    }
}

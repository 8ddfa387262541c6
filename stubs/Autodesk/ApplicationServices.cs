// Stand-in for AutoCAD's application services: the document manager with its open drawings,
// system variables and the window helpers. Not the real API: only what the add-in and the host
// call.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        /// <summary>The COM preferences object; the host sets it where it has one.</summary>
        public static object Preferences { get; set; }

        public static Windows.Window MainWindow => Core.Application.MainWindow;

        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);

        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);

        public static void ShowModelessWindow(System.Windows.Window window) => Core.Application.ShowModelessWindow(window);

        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);

    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }

        public event DocumentCollectionEventHandler DocumentActivated;
        /// <summary>Raised for the active drawing when another one is opened in its place.</summary>
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        /// <summary>Never raised here: the stand-in closes no drawing.</summary>
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;

        /// <summary>Opens a new, empty drawing and makes it the active one.</summary>
        public Document Add(string templateFileName)
        {
            var document = new Document(new Database(true, false), templateFileName);
            if (MdiActiveDocument != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = document;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class Document
    {
        internal Document(Database database, string name)
        {
            Database = database;
            Name = name;
            Editor = new Editor(this);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;

        /// <summary>Runs a command line the way AutoCAD queues typed input; the host sets it.</summary>
        public static Action<Document, string> CommandRunner { get; set; }

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand) Editor.WriteMessage("\nCommand: " + command.TrimEnd());
            CommandRunner?.Invoke(this, command.Trim());
        }

        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["FIELDDISPLAY"] = 1,
                ["COLORTHEME"] = 0
            };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Windows.Window MainWindow { get; } = new Windows.Window();

        public static object GetSystemVariable(string name)
        {
            if (!SystemVariables.TryGetValue(name, out object value))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);
            return value;
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (!SystemVariables.ContainsKey(name))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown system variable " + name);
            SystemVariables[name] = value;
        }

        public static void ShowModelessWindow(System.Windows.Window window) => window.Show();

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>AutoCAD's main frame: its native handle; focusing it does nothing here.</summary>
    public class Window
    {
        public IntPtr Handle { get; } = IntPtr.Zero;

        public void Focus() { }
    }
}

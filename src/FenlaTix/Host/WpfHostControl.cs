/*
 * Windows Forms control that hosts the WPF points view in an AutoCAD palette through an
 * ElementHost, bound to a new view model built over the CAD point service. It listens for document
 * activation and resets the view model whenever a different drawing's database becomes active, so
 * state from one drawing does not carry into another. Failures during construction are written to
 * the active editor instead of being thrown.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using FenlaTix.ViewModel;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using WinForms = System.Windows.Forms;

namespace FenlaTix.Host
{
    public class WpfHostControl : UserControl
    {
        private readonly PointsTreeViewModel _vm;
        private Database _lastDb;
        private IContainer components;

        public WpfHostControl()
        {
            Dock = DockStyle.Fill;
            InitializeComponent();

            try
            {
                var view = new ConnectPointsView();

                // Inicializa do zero o VM ao montar o host
                _vm = new PointsTreeViewModel(new Services.CadPointService());

                view.DataContext = _vm;

                var host = new WinForms.Integration.ElementHost
                {
                    Dock = DockStyle.Fill,
                    Child = view
                };

                Controls.Add(host);

                // Escuta DocumentManager — filtro real por desenho
                Application.DocumentManager.DocumentActivated += OnDocumentActivated;
            }
            catch (System.Exception ex)
            {
                // Both the document and its editor may be absent, in which case the message is
                // dropped.
                Application.DocumentManager.MdiActiveDocument?.Editor?.WriteMessage($"\n[Erro WpfHostControl] {ex}");
            }
        }

        /// <summary>Reseta o VM completamente — chame ao abrir o PaletteSet.</summary>
        public void ResetUI()
        {
            _vm?.Reset();
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            Database db = e.Document?.Database;
            if (db == null) return;
            // Starting with no tracked database, activating drawings A, B, A gives three resets,
            // while reactivating A right after A gives none.
            if (!ReferenceEquals(_lastDb, db))
            {
                _lastDb = db;
                _vm.Reset();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
                // Unsubscribing stops the application-wide DocumentManager from keeping this
                // control referenced.
                Application.DocumentManager.DocumentActivated -= OnDocumentActivated;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
    }
}

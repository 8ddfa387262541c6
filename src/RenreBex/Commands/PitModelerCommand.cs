using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using RenreBex.Core;
using PitModeler;
using PitModeler.Forms;
using PitModeler.View;
using System;
using System.Drawing;
using System.Windows;

namespace RenreBex.Commands
{
    /// <summary>
    /// Opens the pit modelling palette and ties the StackManager listener to the active document.
    /// </summary>
    public class PitModelerCommand
    {
        // Reservatórios estáticos para a janela e o formulário
        public static PaletteSet paletteSet;
        public static FormPit formPit;

        /// <summary>
        /// Guards against adding the document event handlers more than once; adding them twice
        /// would make each handler run twice.
        /// </summary>
        private static bool initialized = false;

        [CommandMethod("RENREBEX_PITMODELER")]
        public void RunPitModeler()
        {
            // 1. Verifica se o usuário está logado
            if (!RenreBexSession.IsAuthenticated()) { return; }

            InitializeOnce();
            CreateOrShowPalette();
        }

        private static void InitializeOnce()
        {
            if (initialized) return;

            // StackManager.Initialize runs once per AutoCAD session, before any listener is
            // started.
            StackManager.Initialize();

            // Troca de Desenhos Dinâmica
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += OnDocumentActivated;

            // Limpeza de Memória e Caches
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyed;

            initialized = true;
        }

        private static void CreateOrShowPalette()
        {
            // Once created, the palette is only shown again; StartListening below is not repeated,
            // because OnDocumentActivated handles document switches.
            if (paletteSet != null)
            {
                paletteSet.Visible = true;
                return;
            }

            paletteSet = new PaletteSet("Pit Modeler", new Guid("D3319D76-DB96-4F91-8874-8C998F4B6DC4"));

            formPit = new FormPit();
            // This palette hosts a Windows Forms control through Add, unlike the other palettes
            // that use AddVisual with WPF views.
            paletteSet.Add("PitModeler", formPit);

            // ########################################################
            // VARIÁVEIS NECESSÁRIAS - RENREBEX
            // ########################################################
            paletteSet.Size = new System.Drawing.Size(500, 900);
            // Setting the minimum equal to the size stops the user from shrinking the panel below
            // 500 by 900.
            paletteSet.MinimumSize = new System.Drawing.Size(500, 900);
            paletteSet.DockEnabled = DockSides.Left | DockSides.Right; // Permitir Dock em ambos os lados
            // ########################################################

            paletteSet.Visible = true;

            // Inicia o ouvinte para o documento atual
            StackManager.StartListening(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
        }

        private static void OnDocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            // Só reinicia o ouvinte se o painel já foi criado
            if (paletteSet != null)
            {
                // Before the palette exists there is nothing to feed, so listening starts only
                // after it has been created.
                StackManager.StartListening(e.Document);
            }
        }

        /// <summary>
        /// Stops listening for any document being destroyed, not just the one being listened to.
        /// </summary>
        private static void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
        {
            // Importante: Para de ouvir eventos ANTES que o documento seja destruído
            StackManager.StopListening();

            // O documento ativo continua aberto: retoma a escuta nele
            Document active = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (paletteSet != null && active != null && active != e.Document)
            {
                StackManager.StartListening(active);
            }
        }

        // Comando de configurações do projeto de cava
        [CommandMethod("RENREBEX_PITMODELER_SETTINGS")]
        public void Execute()
        {
            // Inicialização segura do WPF dentro do Plugin, se necessário
            if (System.Windows.Application.Current == null)
            {
                // The settings window needs a WPF Application. Without OnExplicitShutdown, closing
                // it could shut down that application.
                var app = new System.Windows.Application();
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            // Usa o Core do AutoCAD para abrir a janela modelessly (sem travar o programa)
            var win = new PitDesignSettingsWindow();
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(win);
        }
    }
}

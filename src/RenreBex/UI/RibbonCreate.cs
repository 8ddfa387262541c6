/*
 * Builds the RenreBex ribbon tab. CreateRibbon adds one tab and fills it with panels made by
 * AddPanel. Their buttons come from CreateButton and are placed directly, stacked by
 * CreateRowPanel, or grouped under CreateSplitButton. Every button carries a CommandHandler that
 * sends its command name to the active document, and its icon is read from embedded resources by
 * joining ResourcePath with the file name. CreateRibbon runs from App at load or as the
 * RENREBEX_RIBBON command, and returns early if the tab already exists.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using RenreBex.UI;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace RenreBex.UI
{
    public class RibbonCreate
    {
        /// <summary>
        /// Prefix of manifest resource names: with "Pit.ico" the lookup becomes
        /// "RenreBex.Resources.Pit.ico". A name with no matching resource yields a null image, and
        /// the button appears without an icon.
        /// </summary>
        private const string ResourcePath = "RenreBex.Resources.";

        [CommandMethod("RENREBEX_RIBBON")]
        public static void CreateRibbon()
        {
            // When called from App, this runs only after ComponentManager.Ribbon is non-null.
            var mainRibbon = ComponentManager.Ribbon;
            // The Id check makes the method idempotent, since it runs from both the load event and
            // the RENREBEX_RIBBON command.
            if (mainRibbon.Tabs.Any(tab1 => tab1.Id == "RenreBex"))
                return;

            var renreBexTab = new RibbonTab
            {
                Title = "RenreBex",
                Id = "RenreBex"
            };
            // The order of the AddPanel calls below sets the left-to-right order of the panels on
            // this tab.
            mainRibbon.Tabs.Add(renreBexTab);
           
            // Panel 1: PitModeler
            var pitModelerPanel = AddPanel(renreBexTab, "PitModeler");
            var pitModelerRow = CreateRowPanel(
                CreateButton("PitModeler", "Pit.ico", "RENREBEX_PITMODELER", RibbonItemSize.Standard),
                CreateButton("PitModeler settings", "Config.ico", "RENREBEX_PITMODELER_SETTINGS", RibbonItemSize.Standard)
            );
            pitModelerPanel.Items.Add(pitModelerRow);
            // Panel items appear in insertion order, so this button follows the stacked PitModeler
            // pair.
            pitModelerPanel.Items.Add(CreateButton("Gerar CAV", "surfaceTable.ico", "RENREBEX_GENERATECAV", RibbonItemSize.Standard));
            
            // Panel 3: Real Time Design
            var designPanel = AddPanel(renreBexTab, "Real Time Design");
            // With no size argument these buttons default to Large, so they get a vertical layout
            // and their icon in LargeImage.
            designPanel.Items.Add(CreateButton("Grading Design", "GradingDesign.ico", "RENREBEX_GRADING_DESIGN"));
            designPanel.Items.Add(CreateButton("Ramp Design", "RampDesign.ico", "RENREBEX_RAMP_DESIGN"));

            // Panel 4: Topography Tool
            var fenlaTixPanel = AddPanel(renreBexTab, "Topography Tool");
            var fenlaTixRow = CreateRowPanel(
                CreateButton("FenlaTix", "Topo.ico", "RENREBEX_FENLATIX", RibbonItemSize.Standard),
                CreateButton("Algorithm settings", "Config.ico", "RENREBEX_FENLATIX_CONFIGURACOES", RibbonItemSize.Standard)
            );
            fenlaTixPanel.Items.Add(fenlaTixRow);

            // Panel 6: Reports
            var reportsPanel = AddPanel(renreBexTab, "Reports");

            reportsPanel.Items.Add(CreateButton("Report Manager", "Report.ico", "RENREBEX_RELATORIOS"));
            reportsPanel.Items.Add(CreateButton("Sign Report", "SignReport.ico", "RENREBEX_SIGN_REPORT"));

            // Panel 7: Sinalização
            var sinalizacaoPanel = AddPanel(renreBexTab, "Sinalização");
            sinalizacaoPanel.Items.Add(CreateButton("Sinalização Horizontal", "RoadMarking.ico", "RENREBEX_LONGITUDINAIS"));

            // Panel 8: Anotações e Tabelas
            var anotationPanel = AddPanel(renreBexTab, "Anotation");
            var anotationRow = CreateRowPanel(
                CreateButton("Surface Anotation", "surfaceAnotation.ico", "RENREBEX_SURFACE_ANOTATION", RibbonItemSize.Standard),
                CreateButton("Surface Table", "surfaceTable.ico", "RENREBEX_SURFACE_TABLE", RibbonItemSize.Standard)
            );
            anotationPanel.Items.Add(anotationRow);

            // Panel 9: Cogo Points
            var cogoPointsPanel = AddPanel(renreBexTab, "Cogo Points");
            var cogoPointsRow = CreateRowPanel(
                CreateButton("Block To Cogo Point", "ConvertToCogoPoint.ico", "RENREBEX_CONVERT_COGOPOINTS", RibbonItemSize.Standard),
                CreateButton("Format Cogo Points", "FormatCogoPoints.ico", "RENREBEX_FORMAT_COGOPOINTS", RibbonItemSize.Standard)
            );
            cogoPointsPanel.Items.Add(cogoPointsRow);
            
            // Panel 10: Tools
            var toolsPanel = AddPanel(renreBexTab, "Tools");
            toolsPanel.Items.Add(CreateButton("Section Viewer", "SectionViewer.ico", "RENREBEX_SECTIONVIEWER"));
            // Tabelas dinâmicas e exportação
            var btnTableCreate = CreateButton("Dynamic Table", "TableCreate.ico", "RENREBEX_TABLEPOLYLINE");
            var btnTableAdd = CreateButton("Add Line", "TableAdd.ico", "RENREBEX_TABLEADDLINE");
            var btnTableSync = CreateButton("Sync Table", "TableSync.ico", "RENREBEX_TABLESYNC");

            // The three table buttons share one Large split button. The first becomes current, and
            // with IsSynchronizedWithCurrentItem the split button takes on whichever item was last
            // chosen.
            var quantifyTablesSplit = CreateSplitButton("Quantities", btnTableCreate, btnTableAdd, btnTableSync);
            toolsPanel.Items.Add(quantifyTablesSplit);

            toolsPanel.Items.Add(CreateButton("Table Export", "TableExport.ico", "RENREBEX_TABLE_EXPORT"));
          

            // Panel 11: Licenciamento
            var licensingPanel = AddPanel(renreBexTab, "Licensing");
            var licensingRow = CreateRowPanel(
                CreateButton("Manager Licensing", "ManagerLic.ico", "RENREBEX_LIC_INFO", RibbonItemSize.Standard),
                CreateButton("Login", "Login.ico", "RENREBEX_LOGIN", RibbonItemSize.Standard)
            );
            licensingPanel.Items.Add(licensingRow);

            // Panel 12: Help & About
            var helpPanel = AddPanel(renreBexTab, "Help");
            var helpRow = CreateRowPanel(
                CreateButton("Help", "help.ico", "RENREBEX_HELP", RibbonItemSize.Standard),
                CreateButton("About", "about.ico", "RENREBEX_ABOUT", RibbonItemSize.Standard)
            );
            helpPanel.Items.Add(helpRow);

           
        }

        /// <summary>
        /// Returns the source rather than the panel, because items are added to
        /// RibbonPanelSource.Items; the RibbonPanel only wraps it for the tab.
        /// </summary>
        private static RibbonPanelSource AddPanel(RibbonTab tab, string title)
        {
            var panelSource = new RibbonPanelSource { Title = title };
            var panel = new RibbonPanel { Source = panelSource };
            tab.Panels.Add(panel);
            return panelSource;
        }

        /// <summary>
        /// Large buttons lay out text under the image vertically, while any other size uses
        /// horizontal layout. Each button gets its own CommandHandler bound to commandName.
        /// </summary>
        private static RibbonButton CreateButton(string text, string iconFileName, string commandName, RibbonItemSize size = RibbonItemSize.Large)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = size,
                Orientation = size == RibbonItemSize.Large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandHandler = new CommandHandler(commandName)
            };

            // Imagem grande para botões Large e pequena para os demais
            ImageSource img = ImageLoader.LoadEmbeddedImage(ResourcePath + iconFileName);
            // Large buttons read LargeImage and smaller ones read Image, so the icon is set on the
            // property the chosen size displays.
            if (size == RibbonItemSize.Large)
            {
                btn.LargeImage = img;
            }
            else
            {
                btn.Image = img;
            }
            return btn;
        }

        /// <summary>
        /// Stacks the buttons in one panel column by putting a RibbonRowBreak between each pair.
        /// Two buttons give button, break, button, and an empty call returns an empty row.
        /// </summary>
        private static RibbonRowPanel CreateRowPanel(params RibbonButton[] buttons)
        {
            var row = new RibbonRowPanel { IsTopJustified = true };
            for (int i = 0; i < buttons.Length; i++)
            {
                row.Items.Add(buttons[i]);
                if (i < buttons.Length - 1)
                {
                    row.Items.Add(new RibbonRowBreak());
                }
            }
            return row;
        }

        /// <summary>
        /// IsSplit separates the main part, which runs the current item, from the arrow that opens
        /// the list of all buttons.
        /// </summary>
        private static RibbonSplitButton CreateSplitButton(string text, params RibbonButton[] buttons)
        {
            var splitBtn = new RibbonSplitButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                IsSplit = true,
                IsSynchronizedWithCurrentItem = true,
                ListStyle = RibbonSplitButtonListStyle.List,
            };

            foreach (var btn in buttons)
            {
                splitBtn.Items.Add(btn);
            }
            // With no buttons, Current stays unset and the split button has no item to run.
            if (buttons.Length > 0)
            {
                splitBtn.Current = buttons[0];
                
            }
                return splitBtn;
        }
       
    }
}

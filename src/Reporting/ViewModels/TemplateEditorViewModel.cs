/*
 * Backs the report template editor window. The template lives mainly as a XAML string in
 * TemplateXaml, and the Document property is read only when that string is blank. An outside
 * caller first hands in the object type and selected objects through SetSelectedContext. That
 * choice picks a token provider, which fills the token list. Preview, save and export each read
 * the same XAML, clean it the same way, and pass it with provider, engine, objects and
 * GlobalSettings to the first strategy that can handle the provider. The IsDirty flag guards
 * clear, load and leaving with a confirmation, and save/load clear it only after TemplateXaml has
 * been assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;
using FenlaTix.ViewModel;
using Reporting.Civil3D.Services;
using Reporting.Export;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Services;
using Reporting.Storage;
using Reporting.TemplateEngine;

namespace Reporting.ViewModels
{
    /// <summary>
    /// Gerencia a lógica do editor de templates (UI, Seleção, Preview e Exportação).
    /// </summary>
    public class TemplateEditorViewModel : ViewModelBase
    {
        #region Campos e Dependências

        /// <summary>
        /// Providers are looked up two ways: UpdateTokensView matches ObjectType exactly, while
        /// preview, export and SetSelectedContext use CanHandle(ActiveObjectType). In both cases
        /// the first match wins.
        /// </summary>
        private readonly IEnumerable<ICivilObjectTokenProvider> _providers;
        /// <summary>
        /// Only the first strategy whose CanHandle(provider) returns true is ever used for a given
        /// provider.
        /// </summary>
        private readonly IEnumerable<IReportGenerationStrategy> _strategies;
        private readonly ITemplateRepository _repo;
        private readonly ITemplateEngine _engine;
        /// <summary>
        /// Copied into the observable Exporters list in the constructor, and the first one becomes
        /// the initial SelectedExporter.
        /// </summary>
        private readonly IEnumerable<IReportExporter> _exporters;
        private readonly IDialogService _dialogService;
        private readonly ICivilDataService _civilDataService;
        private readonly ISettingsRepository _settingsRepo;
        /// <summary>
        /// Invoked only once GoBackWithCheck has passed its unsaved-changes prompt.
        /// </summary>
        private readonly Action _onGoBack;

        /// <summary>
        /// Null means the template has no known file yet, so SaveTemplate opens a save dialog
        /// instead of writing silently.
        /// </summary>
        private string _currentFilePath;
        private bool _isDirty;
        private bool _mergeReports;
        /// <summary>
        /// The 3×3 default is what InsertTableCommand uses until the user picks other values from
        /// TableDimensions.
        /// </summary>
        private int _tableColumns = 3;
        private int _tableRows = 3;

        /// <summary>
        /// Loaded from the settings repository at the end of the constructor, and replaced only
        /// when the settings dialog is confirmed.
        /// </summary>
        public ReportFormatSettings GlobalSettings { get; private set; }

        #endregion

        #region Propriedades Observáveis

        /// <summary>
        /// Set to true by any real change to TemplateXaml. Reset to false after save, load and
        /// clear, which must therefore reset it after assigning TemplateXaml.
        /// </summary>
        public bool IsDirty
        {
            get => _isDirty;
            set => Set(ref _isDirty, value);
        }

        public bool MergeReports
        {
            get => _mergeReports;
            set => Set(ref _mergeReports, value);
        }

        private string _templateXaml;
        /// <summary>
        /// Dirtiness follows from Set returning true, so assigning the same string again does not
        /// mark the template as changed.
        /// </summary>
        public string TemplateXaml
        {
            get => _templateXaml;
            set { if (Set(ref _templateXaml, value)) IsDirty = true; }
        }

        private string _selectionText;
        public string SelectionText
        {
            get => _selectionText;
            set => Set(ref _selectionText, value);
        }

        /// <summary>
        /// These two values are passed as rows and columns to RichTextBoxAssist.InsertTable when a
        /// table is inserted.
        /// </summary>
        public int TableColumns { get => _tableColumns; set => Set(ref _tableColumns, value); }
        public int TableRows { get => _tableRows; set => Set(ref _tableRows, value); }

        public ObservableCollection<int> TableDimensions { get; } = new ObservableCollection<int> { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 };
        public ObservableCollection<string> ObjectTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<TemplateToken> AvailableTokens { get; } = new ObservableCollection<TemplateToken>();
        /// <summary>
        /// Used as the template source only when TemplateXaml is blank. Nothing in this class
        /// copies TemplateXaml into it.
        /// </summary>
        public FlowDocument Document { get; set; } = new FlowDocument();

        private string _selectedObjectType;
        /// <summary>
        /// The setter bypasses Set, so it raises the change event and rebuilds the token list even
        /// when the value is unchanged.
        /// </summary>
        public string SelectedObjectType
        {
            get => _selectedObjectType;
            set
            {
                _selectedObjectType = value;
                OnPropertyChanged(nameof(SelectedObjectType));
                UpdateTokensView();
            }
        }

        // Propriedades de Formatação
        private System.Windows.Media.FontFamily _selectedFontFamily = new System.Windows.Media.FontFamily("Arial");
        public System.Windows.Media.FontFamily SelectedFontFamily { get => _selectedFontFamily; set => Set(ref _selectedFontFamily, value); }

        private double _selectedFontSize = 12;
        public double SelectedFontSize { get => _selectedFontSize; set => Set(ref _selectedFontSize, value); }

        public ObservableCollection<System.Windows.Media.FontFamily> FontFamilies { get; } = new ObservableCollection<System.Windows.Media.FontFamily>(System.Windows.Media.Fonts.SystemFontFamilies);
        public ObservableCollection<double> FontSizes { get; } = new ObservableCollection<double> { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 34, 36, 38, 40 };

        private System.Windows.Media.Brush _selectedFontColor = System.Windows.Media.Brushes.Black;
        public System.Windows.Media.Brush SelectedFontColor { get => _selectedFontColor; set => Set(ref _selectedFontColor, value); }

        private System.Windows.Media.Brush _selectedCellColor = System.Windows.Media.Brushes.Transparent;
        public System.Windows.Media.Brush SelectedCellColor { get => _selectedCellColor; set => Set(ref _selectedCellColor, value); }

        private System.Windows.Media.Brush _selectedBorderColor = System.Windows.Media.Brushes.Black;
        public System.Windows.Media.Brush SelectedBorderColor { get => _selectedBorderColor; set => Set(ref _selectedBorderColor, value); }

        public ObservableCollection<IReportExporter> Exporters { get; } = new ObservableCollection<IReportExporter>();
        public IReportExporter SelectedExporter { get; set; }

        /// <summary>
        /// Both Active* properties change only through SetSelectedContext. They stay null until it
        /// is called, and preview and export refuse to run without selected objects.
        /// </summary>
        public string ActiveObjectType { get; private set; }
        public List<CivilObjectItem> ActiveSelectedObjects { get; private set; }

        #endregion

        #region Comandos

        public ICommand PreviewCommand { get; }
        public ICommand SaveCommand { get; }
        public ICommand SaveAsCommand { get; }
        public ICommand GoBackCommand { get; }
        public ICommand ClearCommand { get; }
        public ICommand OpenSettingsCommand { get; }

        public ICommand BoldCommand { get; }
        public ICommand ItalicCommand { get; }
        public ICommand AlignLeftCommand { get; }
        public ICommand AlignCenterCommand { get; }
        public ICommand AlignRightCommand { get; }

        public ICommand InsertTokenAtCaretCommand { get; }
        public ICommand InsertLineCommand { get; }
        public ICommand InsertTableCommand { get; }
        public ICommand MergeCellsCommand { get; }
        public ICommand InsertImageCommand { get; }
        public ICommand InsertTokenCommand { get; }
        public ICommand LoadTemplateCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand InsertTableRowCommand { get; }
        public ICommand DeleteTableRowCommand { get; }
        public ICommand InsertTableColumnCommand { get; }
        public ICommand DeleteTableColumnCommand { get; }

        #endregion

        public TemplateEditorViewModel(
            IEnumerable<ICivilObjectTokenProvider> providers,
            IEnumerable<IReportExporter> exporters,
            IEnumerable<IReportGenerationStrategy> strategies,
            ITemplateRepository repo,
            ITemplateEngine engine,
            IDialogService dialogService,
            ICivilDataService civilDataService,
            ISettingsRepository settingsRepo,
            Action onGoBack)
        {
            _providers = providers;
            _exporters = exporters;
            _strategies = strategies;
            _repo = repo;
            _engine = engine;
            _dialogService = dialogService;
            _civilDataService = civilDataService;
            _settingsRepo = settingsRepo;
            _onGoBack = onGoBack;

            foreach (var p in providers) ObjectTypes.Add(p.ObjectType);
            foreach (var e in exporters) Exporters.Add(e);
            SelectedExporter = Exporters.FirstOrDefault();

            // SaveCommand ignores SaveTemplate's result, whereas GoBackWithCheck relies on it.
            SaveCommand = new RelayCommand(() => SaveTemplate(false));
            SaveAsCommand = new RelayCommand(() => SaveTemplate(true));
            GoBackCommand = new RelayCommand(GoBackWithCheck);
            ClearCommand = new RelayCommand(ClearTemplateWithCheck);
            LoadTemplateCommand = new RelayCommand(LoadTemplate);
            ExportCommand = new RelayCommand(Export);
            PreviewCommand = new RelayCommand(ExecutePreview);

            BoldCommand = new RelayCommand<object>(ExecuteBold);
            ItalicCommand = new RelayCommand<object>(ExecuteItalic);
            AlignLeftCommand = new RelayCommand<object>(ExecuteAlignLeft);
            AlignCenterCommand = new RelayCommand<object>(ExecuteAlignCenter);
            AlignRightCommand = new RelayCommand<object>(ExecuteAlignRight);

            InsertTokenCommand = new RelayCommand<TemplateToken>(InsertToken);
            InsertTokenAtCaretCommand = new RelayCommand<object>(InsertTokenAtCaret);

            // Every editor command below acts only when its parameter is a RichTextBox and quietly
            // does nothing for any other value.
            InsertLineCommand = new RelayCommand<object>((obj) => { if (obj is System.Windows.Controls.RichTextBox rtb) Reporting.Views.Helpers.RichTextBoxAssist.InsertHorizontalLine(rtb); });

            InsertTableCommand = new RelayCommand<object>((obj) =>
            {
                if (obj is System.Windows.Controls.RichTextBox rtb)
                    Reporting.Views.Helpers.RichTextBoxAssist.InsertTable(rtb, TableRows, TableColumns);
            });

            MergeCellsCommand = new RelayCommand<object>((obj) =>
            {
                if (obj is System.Windows.Controls.RichTextBox rtb)
                    Reporting.Views.Helpers.RichTextBoxAssist.MergeSelectedCells(rtb);
            });

            InsertImageCommand = new RelayCommand<object>((obj) =>
            {
                if (obj is System.Windows.Controls.RichTextBox rtb)
                {
                    // Cancelling the file dialog yields an empty path, so no image is inserted.
                    string path = _dialogService.ShowOpenFileDialog("Selecione a Imagem", "Imagens|*.png;*.jpg;*.jpeg", ".png");
                    if (!string.IsNullOrEmpty(path)) Reporting.Views.Helpers.RichTextBoxAssist.InsertImage(rtb, path);
                }
            });

            InsertTableRowCommand = new RelayCommand<object>((obj) => { if (obj is System.Windows.Controls.RichTextBox rtb) Reporting.Views.Helpers.RichTextBoxAssist.InsertTableRow(rtb); });
            DeleteTableRowCommand = new RelayCommand<object>((obj) => { if (obj is System.Windows.Controls.RichTextBox rtb) Reporting.Views.Helpers.RichTextBoxAssist.DeleteTableRow(rtb); });
            InsertTableColumnCommand = new RelayCommand<object>((obj) => { if (obj is System.Windows.Controls.RichTextBox rtb) Reporting.Views.Helpers.RichTextBoxAssist.InsertTableColumn(rtb); });
            DeleteTableColumnCommand = new RelayCommand<object>((obj) => { if (obj is System.Windows.Controls.RichTextBox rtb) Reporting.Views.Helpers.RichTextBoxAssist.DeleteTableColumn(rtb); });

            // The dialog edits a clone, so cancelling leaves GlobalSettings untouched. Only an
            // accepted dialog replaces the settings, persists them and notifies the view.
            OpenSettingsCommand = new RelayCommand(() =>
            {
                var clone = GlobalSettings.Clone();
                var win = new Views.ReportSettingsWindow { DataContext = clone };
                if (win.ShowDialog() == true)
                {
                    GlobalSettings = clone;
                    _settingsRepo.Save(GlobalSettings);
                    OnPropertyChanged(nameof(GlobalSettings));
                }
            });

            // Runs after the commands are built. OpenSettingsCommand reads GlobalSettings only
            // when executed, so it sees this loaded value.
            GlobalSettings = _settingsRepo.Load();

            // SelectedObjectType is still null here, so tokens appear only if some provider
            // reports a null ObjectType; normally the list starts empty.
            UpdateTokensView();
        }

        // ---------------- LÓGICA DE PREVIEW ----------------
        private void ExecutePreview()
        {
            try
            {
                // A preview needs at least one selected object, because the document is rendered
                // from real object data.
                if (ActiveSelectedObjects == null || !ActiveSelectedObjects.Any())
                {
                    _dialogService.ShowWarning("Selecione ao menos um objeto para visualizar.", "Aviso");
                    return;
                }

                var provider = GetProviderForActiveType();
                if (provider == null) return;

                // A missing provider or strategy ends the preview with no message, unlike export,
                // which reports a missing strategy.
                var strategy = _strategies.FirstOrDefault(s => s.CanHandle(provider));
                if (strategy == null) return;

                // Only the first selected object is rendered, however many are selected, so the
                // preview stays quick.
                var firstItem = ActiveSelectedObjects.First();
                var objs = _civilDataService.GetObjects(new List<CivilObjectItem> { firstItem });

                // Prioriza XAML direto da string; o Document é usado apenas como fallback
                string xaml = !string.IsNullOrWhiteSpace(TemplateXaml)
                    ? TemplateXaml
                    : FlowDocToXaml(Document);

                // Every "{}" directly after a '>' becomes the zero-width space reference
                // "&#x200B;". The same replacement runs in save and export, so all three paths see
                // identical text.
                xaml = xaml.Replace(">{}", ">&#x200B;");

                // The strategy may return null, and then no window is shown.
                var resultDoc = strategy.Generate(provider, _engine, xaml, objs, GlobalSettings);

                if (resultDoc == null) return;

                FlowDocument previewDoc;

                // Clonagem segura via String
                var docStr = System.Windows.Markup.XamlWriter.Save(resultDoc);
                // Round-tripping through XamlWriter and XamlReader gives an independent
                // FlowDocument. Blocks can then be cut from the copy while resultDoc keeps its
                // full block count for the check below.
                using (var sr = new StringReader(docStr))
                using (var xr = XmlReader.Create(sr))
                {
                    previewDoc = (FlowDocument)System.Windows.Markup.XamlReader.Load(xr);
                }

                // Truncamento para performance
                int limit = 20;
                // Keeps only the first 20 top-level blocks. For example, a result with 35 blocks
                // is cut to 20, and the warning below makes 21.
                while (previewDoc.Blocks.Count > limit)
                {
                    previewDoc.Blocks.Remove(previewDoc.Blocks.LastBlock);
                }

                // The count is checked on resultDoc because previewDoc has already been cut down
                // to the limit.
                if (resultDoc.Blocks.Count > limit)
                {
                    var warning = new System.Windows.Documents.Run("\n... [Visualização Truncada para Performance] ...")
                    {
                        Foreground = System.Windows.Media.Brushes.Gray,
                        FontStyle = System.Windows.FontStyles.Italic,
                        FontWeight = System.Windows.FontWeights.Bold
                    };

                    var warnPara = new Paragraph(warning)
                    {
                        TextAlignment = System.Windows.TextAlignment.Center,
                        Margin = new System.Windows.Thickness(0, 20, 0, 0)
                    };

                    previewDoc.Blocks.Add(warnPara);
                }

                // The window is modal, so this method returns only after the preview is closed.
                var win = new Reporting.Views.ReportPreviewWindow(previewDoc);
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure in lookup, generation or cloning ends up here and shows both the
                // message and the stack trace.
                _dialogService.ShowError($"Erro crítico ao gerar preview:\n{ex.Message}\n\nStack: {ex.StackTrace}", "Erro");
            }
        }

        /// <summary>
        /// Makes an independent copy of a block by serializing it to a XAML string and parsing that
        /// string back.
        /// </summary>
        private Block CloneBlock(Block original)
        {
            var xamlString = System.Windows.Markup.XamlWriter.Save(original);
            return (Block)System.Windows.Markup.XamlReader.Parse(xamlString);
        }

        // ---------------- LÓGICA DE UI ----------------
        private void ExecuteBold(object parameter)
        {
            // Each formatting method below follows the same steps: it focuses the box and then
            // runs the WPF editing command with the box as target, so the current selection is
            // affected.
            if (parameter is System.Windows.Controls.RichTextBox rtb)
            {
                rtb.Focus();
                System.Windows.Documents.EditingCommands.ToggleBold.Execute(null, rtb);
            }
        }
        private void ExecuteItalic(object parameter)
        {
            if (parameter is System.Windows.Controls.RichTextBox rtb)
            {
                rtb.Focus();
                System.Windows.Documents.EditingCommands.ToggleItalic.Execute(null, rtb);
            }
        }
        private void ExecuteAlignLeft(object parameter)
        {
            if (parameter is System.Windows.Controls.RichTextBox rtb)
            {
                rtb.Focus();
                System.Windows.Documents.EditingCommands.AlignLeft.Execute(null, rtb);
            }
        }
        private void ExecuteAlignCenter(object parameter)
        {
            if (parameter is System.Windows.Controls.RichTextBox rtb)
            {
                rtb.Focus();
                System.Windows.Documents.EditingCommands.AlignCenter.Execute(null, rtb);
            }
        }
        private void ExecuteAlignRight(object parameter)
        {
            if (parameter is System.Windows.Controls.RichTextBox rtb)
            {
                rtb.Focus();
                System.Windows.Documents.EditingCommands.AlignRight.Execute(null, rtb);
            }
        }
        /// <summary>
        /// Entry point for the chosen objects. A provider that can load tokens dynamically reads
        /// them from the actual selected objects before the token list is rebuilt. If no provider
        /// handles the type, the active objects still change but SelectedObjectType and the tokens
        /// keep their previous values.
        /// </summary>
        public void SetSelectedContext(string objectType, List<CivilObjectItem> selectedObjects)
        {
            ActiveObjectType = objectType;
            ActiveSelectedObjects = selectedObjects;

            var provider = _providers.FirstOrDefault(p => p.CanHandle(ActiveObjectType));
            if (provider != null)
            {
                if (provider is IDynamicTokenProvider dynamicProvider)
                {
                    var objs = _civilDataService.GetObjects(selectedObjects);
                    dynamicProvider.LoadDynamicTokens(objs);
                }

                // Writes the backing field and then notifies and rebuilds tokens explicitly, which
                // does the same work as the property setter.
                _selectedObjectType = provider.ObjectType;
                OnPropertyChanged(nameof(SelectedObjectType));
                UpdateTokensView();
            }
        }
        private void UpdateTokensView()
        {
            AvailableTokens.Clear();
            // Matches on the exact ObjectType string. For example, after SetSelectedContext this
            // is the ObjectType of the provider chosen there.
            var provider = _providers.FirstOrDefault(p => p.ObjectType == SelectedObjectType);
            if (provider != null)
            {
                foreach (var t in provider.GetTokens()) AvailableTokens.Add(t);
            }
        }
        private void InsertTokenAtCaret(object parameter)
        {
            // Expects a pair of token and editor. Any other parameter shape is ignored.
            if (parameter is Tuple<TemplateToken, System.Windows.Controls.RichTextBox> pair)
            {
                var token = pair.Item1;
                var rtb = pair.Item2;
                if (rtb != null) Reporting.Views.Helpers.RichTextBoxAssist.InsertTextAtCaret(rtb, token.Macro);
            }
        }
        /// <summary>
        /// Works on the XAML string rather than a live editor. It parses the template, appends the
        /// macro and re-serializes the result, and assigning TemplateXaml marks the template dirty.
        /// </summary>
        private void InsertToken(TemplateToken token)
        {
            if (token == null) return;

            // Se o XAML estiver vazio, inicializa um doc padrão
            var doc = string.IsNullOrWhiteSpace(TemplateXaml)
                ? new System.Windows.Documents.FlowDocument(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("")))
                : XamlToFlowDoc(TemplateXaml);

            // A range whose start and end are both ContentEnd is empty, so setting its Text
            // appends the macro. For example, text ending in "Total: " becomes "Total: " followed
            // by the macro.
            var run = new System.Windows.Documents.TextRange(doc.ContentEnd, doc.ContentEnd);
            run.Text = token.Macro;

            TemplateXaml = FlowDocToXaml(doc);
        }
        private void ClearTemplateWithCheck()
        {
            // The user is asked for confirmation only when there are unsaved changes. Answering No
            // keeps everything as it is.
            if (IsDirty)
            {
                var result = System.Windows.MessageBox.Show("Existem alterações não salvas. Deseja limpar tudo e perder as alterações?", "Novo Documento", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation);
                if (result == System.Windows.MessageBoxResult.No) return;
            }

            SelectionText = "";

            // The empty run carries the current font family and size, so typing in the cleared
            // document starts in that font.
            var doc = new System.Windows.Documents.FlowDocument(
                new System.Windows.Documents.Paragraph(
                    new System.Windows.Documents.Run("")
                    {
                        FontFamily = SelectedFontFamily,
                        FontSize = SelectedFontSize
                    }));

            // This assignment marks the template dirty, which is why IsDirty is reset after it.
            TemplateXaml = System.Windows.Markup.XamlWriter.Save(doc);

            _currentFilePath = null;
            IsDirty = false;
        }
        /// <summary>
        /// Returns false only when the save dialog is cancelled, and true once the file has been
        /// written through the repository.
        /// </summary>
        private bool SaveTemplate(bool forceSaveAs)
        {
            string path = _currentFilePath;

            // The dialog appears for Save As, or whenever no file path is known yet.
            if (forceSaveAs || string.IsNullOrEmpty(path))
            {
                // Suggests the current file name when one is known, otherwise a name built from
                // the type. For example, a type Pipe gives "TemplatePadrao_Pipe.xml".
                string defaultName = !string.IsNullOrEmpty(_currentFilePath) ? Path.GetFileName(_currentFilePath) : $"TemplatePadrao_{SelectedObjectType}.xml";
                path = _dialogService.ShowSaveFileDialog("Salvar template", "Template (*.xml)|*.xml", ".xml", defaultName, _repo.TemplatesDirectory);
                if (string.IsNullOrEmpty(path)) return false;
            }

            // Usa diretamente a string se ela existir, pois 'Document' não atualiza em tempo real
            string xaml = !string.IsNullOrWhiteSpace(TemplateXaml)
                ? TemplateXaml
                : FlowDocToXaml(Document);

            // Higieniza tokens problemáticos {} que quebram o XAML
            xaml = xaml.Replace(">{}", ">&#x200B;");

            // The template's name comes from the chosen file name without its extension, so a path
            // ending in "Perfil.xml" gives the name "Perfil".
            var tpl = new ReportTemplate
            {
                Name = Path.GetFileNameWithoutExtension(path),
                ReportType = SelectedObjectType,
                FlowDocumentXaml = xaml
            };

            _repo.SaveToPath(tpl, path);

            _currentFilePath = path;
            IsDirty = false;

            // Only Save As confirms success. A plain save is silent.
            if (forceSaveAs) _dialogService.ShowSuccess("Template salvo com sucesso!", "Sucesso");
            return true;
        }
        private void LoadTemplate()
        {
            if (IsDirty)
            {
                // Declining the question leaves the current template open.
                if (!_dialogService.AskQuestion("Existem alterações não salvas. Deseja abrir outro arquivo e perder as alterações atuais?", "Atenção"))
                    return;
            }

            var path = _dialogService.ShowOpenFileDialog("Carregar template", "Template (*.xml)|*.xml", ".xml", _repo.TemplatesDirectory);
            if (string.IsNullOrEmpty(path)) return;

            // If the repository returns null, the method stops and nothing changes, including the
            // dirty flag.
            var tpl = _repo.LoadFromPath(path);
            if (tpl == null) return;

            // LoadExistingTemplate guesses a path from the templates folder. The actual chosen
            // path then overwrites that guess on the next line.
            LoadExistingTemplate(tpl);

            _currentFilePath = path;
            IsDirty = false;
        }
        public void LoadExistingTemplate(ReportTemplate tpl)
        {
            if (tpl == null) return;

            // Going through the property setter rebuilds the token list for the template's type.
            SelectedObjectType = tpl.ReportType;

            // Prioriza o XAML. Se existir, usa ele diretamente no editor.
            if (!string.IsNullOrWhiteSpace(tpl.FlowDocumentXaml))
            {
                TemplateXaml = tpl.FlowDocumentXaml;
            }
            else
            {
                // An empty template opens an empty document.
                TemplateXaml = "";
                // Preview, save and export fall back to Document when TemplateXaml is blank.
                // Resetting it here means earlier content cannot leak into a template that is
                // empty.
                Document = new FlowDocument();
                OnPropertyChanged(nameof(Document));
            }

            // The path is guessed as the templates folder plus Name plus ".xml", and kept only if
            // that file exists. Otherwise it is cleared, so the next Save asks for a location.
            var possiblePath = Path.Combine(_repo.TemplatesDirectory, tpl.Name + ".xml");
            if (File.Exists(possiblePath))
            {
                _currentFilePath = possiblePath;
            }
            else
            {
                _currentFilePath = null;
            }

            // Assigning TemplateXaml above made the template dirty, so this reset must come after
            // it.
            IsDirty = false;
        }

        private void GoBackWithCheck()
        {
            if (IsDirty)
            {
                // Cancel stays in the editor and No leaves without saving. Yes saves first, and if
                // that save dialog is cancelled the editor stays open.
                var result = System.Windows.MessageBox.Show("Deseja salvar as alterações no template antes de sair?", "Alterações não salvas", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
                if (result == System.Windows.MessageBoxResult.Cancel) return;
                if (result == System.Windows.MessageBoxResult.Yes) { if (!SaveTemplate(false)) return; }
            }
            _onGoBack?.Invoke();
        }
        private ICivilObjectTokenProvider GetProviderForActiveType()
        {
            // Matches by CanHandle, which may accept types other than the provider's own
            // ObjectType.
            return _providers.FirstOrDefault(p => p.CanHandle(ActiveObjectType));
        }

        // ---------------- LÓGICA DE EXPORTAÇÃO ----------------
        private void Export()
        {
            try
            {
                // Checks that a format and some objects are chosen before anything is generated.
                // Each missing item gets its own warning.
                if (SelectedExporter == null) { _dialogService.ShowWarning("Selecione o formato.", "Aviso"); return; }
                if (ActiveSelectedObjects == null || !ActiveSelectedObjects.Any()) { _dialogService.ShowWarning("Nenhum objeto selecionado.", "Aviso"); return; }

                var provider = GetProviderForActiveType();
                if (provider == null) return;

                // Loads all selected objects at once, whereas preview loads only the first.
                var objs = _civilDataService.GetObjects(ActiveSelectedObjects);

                var strategy = _strategies.FirstOrDefault(s => s.CanHandle(provider));
                if (strategy == null) { _dialogService.ShowError("Nenhuma estratégia encontrada.", "Erro"); return; }

                // Busca o XAML direto da string
                // Se TemplateXaml estiver vazio, recupera do FlowDocument (fallback)
                string currentXaml = !string.IsNullOrWhiteSpace(TemplateXaml)
                    ? TemplateXaml
                    : FlowDocToXaml(Document);

                // Higieniza tokens vazios
                currentXaml = currentXaml.Replace(">{}", ">&#x200B;");

                var extension = SelectedExporter.DefaultExtension;
                // Builds a one-entry dialog filter. For example, an exporter named "PDF" with
                // ".pdf" gives "PDF|*.pdf".
                var filter = $"{SelectedExporter.Name}|*{extension}";

                // Splitting on invalid file-name characters and joining with '_' replaces each
                // such character. For example, "A/B" becomes "A_B".
                string safeTypeName = string.Join("_", ActiveObjectType.Split(Path.GetInvalidFileNameChars()));
                // The timestamp is formatted yyyyMMdd_HHmm, so names are unique only to the
                // minute.
                string baseFileName = $"Relatório_{safeTypeName}_{DateTime.Now:yyyyMMdd_HHmm}";

                // Merge mode writes one file holding every object's report. Otherwise one file is
                // written per object.
                if (MergeReports)
                {
                    string outPath = _dialogService.ShowSaveFileDialog("Salvar Relatório Mesclado", filter, extension, $"{baseFileName}{extension}");
                    if (string.IsNullOrEmpty(outPath)) return;

                    FlowDocument masterDoc = null;
                    int count = 0;

                    foreach (var obj in objs)
                    {
                        // Each object is rendered alone, so the template is applied once per
                        // object.
                        var singleObjList = new List<object> { obj };
                        var doc = strategy.Generate(provider, _engine, currentXaml, singleObjList, GlobalSettings);

                        if (doc != null)
                        {
                            // The first non-null document becomes the master. Each later one is
                            // appended after a paragraph that starts a new page.
                            if (masterDoc == null)
                            {
                                masterDoc = doc;
                            }
                            else
                            {
                                var pageBreak = new Paragraph(new Run("\n"))
                                {
                                    BreakPageBefore = true,
                                    Margin = new System.Windows.Thickness(0, 20, 0, 20)
                                };
                                masterDoc.Blocks.Add(pageBreak);

                                // A WPF block can belong to only one document, so the blocks are
                                // listed and detached from their source before being added to the
                                // master.
                                var blocksToCopy = doc.Blocks.ToList();
                                doc.Blocks.Clear();

                                foreach (var block in blocksToCopy)
                                {
                                    masterDoc.Blocks.Add(block);
                                }
                            }
                            // Counts only objects whose generation returned a document.
                            count++;
                        }
                    }

                    // If every generation returned null, no file is written and no message is
                    // shown.
                    if (masterDoc != null)
                    {
                        SelectedExporter.Export(masterDoc, outPath);
                        if (_dialogService.AskQuestion($"Relatório mesclado gerado ({count} itens).\nAbrir pasta?", "Sucesso"))
                            _dialogService.OpenFolder(outPath);
                    }
                }
                else
                {
                    // The chosen path supplies only a folder and a file-name prefix, and every
                    // object's file is written there.
                    string selectedPath = _dialogService.ShowSaveFileDialog("Escolha pasta e prefixo", filter, extension, baseFileName);
                    if (string.IsNullOrEmpty(selectedPath)) return;

                    string directory = Path.GetDirectoryName(selectedPath);
                    string fileNameBase = Path.GetFileNameWithoutExtension(selectedPath);

                    int count = 0;
                    string lastPath = selectedPath;

                    foreach (var obj in objs)
                    {
                        var singleObjList = new List<object> { obj };
                        var doc = strategy.Generate(provider, _engine, currentXaml, singleObjList, GlobalSettings);

                        if (doc != null)
                        {
                            // Falls back to "Item" when the object has no readable Name property.
                            string name = "Item";
                            try { name = (string)((dynamic)obj).Name; } catch { }

                            string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
                            // Each file is named prefix_name plus the extension. For example,
                            // prefix "Rel" with an object named "P-1" and ".pdf" gives
                            // "Rel_P-1.pdf".
                            string fullPath = Path.Combine(directory, $"{fileNameBase}_{safeName}{extension}");

                            SelectedExporter.Export(doc, fullPath);
                            lastPath = fullPath;
                            count++;
                        }
                    }

                    // The folder question appears only if at least one file was written. The
                    // folder shown is the one holding the last file written.
                    if (count > 0 && _dialogService.AskQuestion($"{count} relatórios gerados.\nAbrir pasta?", "Sucesso"))
                    {
                        _dialogService.OpenFolder(lastPath);
                    }
                }
            }
            catch (Exception ex) { _dialogService.ShowError($"Erro ao exportar:\n{ex.Message}", "Erro"); }
        }
        // Helpers
        private static string FlowDocToXaml(FlowDocument doc) => System.Windows.Markup.XamlWriter.Save(doc);
        /// <summary>
        /// Reads through an XmlReader and casts the root to FlowDocument, so XAML with any other
        /// kind of root throws.
        /// </summary>
        private static FlowDocument XamlToFlowDoc(string xaml)
        {
            using (var sr = new StringReader(xaml))
            using (var xr = XmlReader.Create(sr))
            {
                return (FlowDocument)System.Windows.Markup.XamlReader.Load(xr);
            }
        }
    }
}

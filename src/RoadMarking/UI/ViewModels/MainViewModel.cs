/*
 * Backs a WPF palette that configures road markings and previews and applies them in the
 * AutoCAD/Civil 3D drawing through Civil3DService. The user picks a category and a marking
 * strategy, then either an alignment with a station range or two points picked in the drawing, and
 * edits numeric parameters as text. Every change that affects geometry goes through
 * TriggerPreviewUpdate, which restarts a 300 ms DispatcherTimer, so a burst of edits yields one
 * preview call. On the tick, GetCurrentConfig parses the text fields into a MarkingConfig for the
 * service. The _isInitializing flag mutes previews during construction and while UpdateUIState
 * writes a strategy's defaults.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.UI.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RoadMarking.UI.ViewModels
{
    public class MainViewModel : ObservableObject
    {
        private IMarkingStrategy _selectedMarking;
        /// <summary>
        /// Used as a debounce: each trigger stops and restarts it, so the tick fires only 300 ms
        /// after the last change.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _previewTimer;
        private ObjectId _selectedAlignmentId = ObjectId.Null;
        /// <summary>
        /// Origin stands for "no point picked": TriggerPreviewUpdate and CanExecuteApply treat a
        /// point within 0.001 of the origin as missing, so a real pick at the origin counts as
        /// unset.
        /// </summary>
        private Autodesk.AutoCAD.Geometry.Point3d _point1 = Autodesk.AutoCAD.Geometry.Point3d.Origin;
        private Autodesk.AutoCAD.Geometry.Point3d _point2 = Autodesk.AutoCAD.Geometry.Point3d.Origin;
        
        // Flag para evitar previews parciais no carregamento inicial
        private bool _isInitializing = true;
        
        public ObservableCollection<IMarkingStrategy> AvailableMarkings { get; set; } = new ObservableCollection<IMarkingStrategy>();
        /// <summary>
        /// Full strategy list sorted by DisplayName; AvailableMarkings is the per-category subset
        /// rebuilt from it by FilterMarkingsByCategory.
        /// </summary>
        private ObservableCollection<IMarkingStrategy> _allStrategies;
        public ObservableCollection<string> AvailableCategories { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<AlignmentItem> AvailableAlignments { get; set; } = new ObservableCollection<AlignmentItem>();

        /// <summary>
        /// Parameters are kept as text so the bound boxes can hold partial input; these defaults
        /// match the fallbacks GetCurrentConfig passes to ParseInput.
        /// </summary>
        private string _markingWidth = "0.15";
        private string _dashLength = "3.0";
        private string _spacing = "6.0";
        private string _lineSpacing = "0.10";
        private string _startStation = "0.00";
        private string _endStation = "0.00";
        private string _initialOffset = "0.00";
        private string _lateralOffset = "0.00";
        private string _statusMessage;
        private string _twoPointsStatus = "Nenhum ponto selecionado";
        
        private string _selectedCategory;
        private bool _invertSides = false;
        private bool _isTwoPointsMode = false;
        private bool _isHelpVisible = false;
        private bool _isDashVisible = true;
        private bool _isSpacingVisible = true;
        private bool _isLineSpacingVisible = true;
        private bool _isInvertVisible = true;
        private bool _isAlignmentMode = true;
        private AlignmentItem _selectedAlignment;

        /// <summary>
        /// Order matters: the flag stays raised while the first category is chosen, so the
        /// SelectedMarking setter reached through FilterMarkingsByCategory runs UpdateUIState but
        /// its preview request returns early; the flag is cleared only afterwards.
        /// </summary>
        public MainViewModel()
        {
            _isInitializing = true;

            _previewTimer = new System.Windows.Threading.DispatcherTimer();
            _previewTimer.Interval = TimeSpan.FromMilliseconds(300);
            _previewTimer.Tick += PreviewTimer_Tick;

            SelectAlignmentCommand = new RelayCommand(ExecuteSelectAlignment);
            ApplyMarkingCommand = new RelayCommand(ExecuteApplyMarking, CanExecuteApply);
            SelectStartStationCommand = new RelayCommand(ExecuteSelectStartStation);
            SelectEndStationCommand = new RelayCommand(ExecuteSelectEndStation);
            ToggleHelpCommand = new RelayCommand(ExecuteToggleHelp);
            SelectTwoPointsCommand = new RelayCommand(ExecuteSelectTwoPoints);

            // Categories appear in the order they first occur in this name-sorted list.
            _allStrategies = new ObservableCollection<IMarkingStrategy>(MarkingFactory.GetAllMarkings().OrderBy(m => m.DisplayName));

            // Carrega Categorias
            var categories = _allStrategies.Select(s => s.Category).Distinct().ToList();
            foreach (var cat in categories) AvailableCategories.Add(cat);

            // Carrega Eixos
            var alignments = Civil3DService.GetAllAlignments();
            foreach (var al in alignments) AvailableAlignments.Add(al);

            if (AvailableCategories.Count > 0)
            {
                // Assigning the field skips the setter, so the filter has to be run by hand on the
                // next line.
                _selectedCategory = AvailableCategories[0];
                FilterMarkingsByCategory();
            }

            _isInitializing = false;

            // Limpa qualquer resquício de preview que a paleta possa ter deixado no AutoCAD
            Civil3DService.ClearPreview();
        }

        public IMarkingStrategy SelectedMarking
        {
            get => _selectedMarking;
            set
            {
                if (SetProperty(ref _selectedMarking, value))
                {
                    // Defaults are written before the preview is requested, so the preview uses
                    // the new strategy's values, and UpdateUIState's own property writes do not
                    // each schedule a preview.
                    UpdateUIState();
                    TriggerPreviewUpdate();
                }
            }
        }

        public string SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (SetProperty(ref _selectedCategory, value))
                {
                    FilterMarkingsByCategory();
                }
            }
        }

        public AlignmentItem SelectedAlignment
        {
            get => _selectedAlignment;
            set
            {
                if (SetProperty(ref _selectedAlignment, value))
                {
                    // A null selection maps to ObjectId.Null, which both TriggerPreviewUpdate and
                    // CanExecuteApply read as "no alignment".
                    _selectedAlignmentId = value?.Id ?? ObjectId.Null;
                    // The station range is filled from the alignment only after construction; for
                    // example, an alignment running 0 to 1234.567 gives "0.00" and "1234.57". Each
                    // of these writes restarts the debounce timer itself.
                    if (value != null && !_isInitializing)
                    {
                        StartStation = value.StartingStation.ToString("F2");
                        EndStation = value.EndingStation.ToString("F2");
                    }
                    TriggerPreviewUpdate();
                }
            }
        }

        public bool IsAlignmentMode
        {
            get => _isAlignmentMode;
            set
            {
                if (SetProperty(ref _isAlignmentMode, value))
                {
                    // The two mode flags are kept exclusive by writing the other backing field and
                    // raising its notification directly, which avoids re-entering the other
                    // setter; setting this to false leaves the other flag unchanged.
                    if (value) { _isTwoPointsMode = false; OnPropertyChanged(nameof(IsTwoPointsMode)); }
                    
                    // CRITICAL: Clear preview when modes change to avoid leftovers from TwoPoints
                    Civil3DService.ClearPreview();
                    TriggerPreviewUpdate();
                }
            }
        }

        public bool IsTwoPointsMode
        {
            get => _isTwoPointsMode;
            set
            {
                if (SetProperty(ref _isTwoPointsMode, value))
                {
                    // Mirror of IsAlignmentMode: switching on two-points mode turns alignment mode
                    // off without re-entering its setter.
                    if (value) { _isAlignmentMode = false; OnPropertyChanged(nameof(IsAlignmentMode)); }
                    
                    // CRITICAL: Clear preview when modes change to avoid leftovers from TwoPoints
                    Civil3DService.ClearPreview();
                    TriggerPreviewUpdate();
                }
            }
        }

        public bool IsDashVisible
        {
            get => _isDashVisible;
            set => SetProperty(ref _isDashVisible, value);
        }

        public bool IsSpacingVisible
        {
            get => _isSpacingVisible;
            set => SetProperty(ref _isSpacingVisible, value);
        }

        public bool IsLineSpacingVisible
        {
            get => _isLineSpacingVisible;
            set => SetProperty(ref _isLineSpacingVisible, value);
        }

        public bool IsInvertVisible
        {
            get => _isInvertVisible;
            set => SetProperty(ref _isInvertVisible, value);
        }

        public bool IsHelpVisible
        {
            get => _isHelpVisible;
            set => SetProperty(ref _isHelpVisible, value);
        }

        /// <summary>
        /// Each numeric parameter setter restarts the preview debounce only when the text actually
        /// changed.
        /// </summary>
        public string MarkingWidth
        {
            get => _markingWidth;
            set { if (SetProperty(ref _markingWidth, value)) TriggerPreviewUpdate(); }
        }

        public string DashLength
        {
            get => _dashLength;
            set { if (SetProperty(ref _dashLength, value)) TriggerPreviewUpdate(); }
        }

        public string Spacing
        {
            get => _spacing;
            set { if (SetProperty(ref _spacing, value)) TriggerPreviewUpdate(); }
        }

        public string LineSpacing
        {
            get => _lineSpacing;
            set { if (SetProperty(ref _lineSpacing, value)) TriggerPreviewUpdate(); }
        }

        public string StartStation
        {
            get => _startStation;
            set { if (SetProperty(ref _startStation, value)) TriggerPreviewUpdate(); }
        }

        public string EndStation
        {
            get => _endStation;
            set { if (SetProperty(ref _endStation, value)) TriggerPreviewUpdate(); }
        }

        public string InitialOffset
        {
            get => _initialOffset;
            set { if (SetProperty(ref _initialOffset, value)) TriggerPreviewUpdate(); }
        }

        public string LateralOffset
        {
            get => _lateralOffset;
            set { if (SetProperty(ref _lateralOffset, value)) TriggerPreviewUpdate(); }
        }

        /// <summary>
        /// Set by ExecuteApplyMarking and cleared by it three seconds later.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string TwoPointsStatus
        {
            get => _twoPointsStatus;
            set => SetProperty(ref _twoPointsStatus, value);
        }

        public bool InvertSides
        {
            get => _invertSides;
            set { if (SetProperty(ref _invertSides, value)) TriggerPreviewUpdate(); }
        }

        /// <summary>
        /// Returns without touching the list when no category is set. If the category has no
        /// strategies, the list ends up empty and SelectedMarking keeps its previous value.
        /// </summary>
        private void FilterMarkingsByCategory()
        {
            if (string.IsNullOrEmpty(SelectedCategory)) return;

            var filtered = _allStrategies
                .Where(s => s.Category == SelectedCategory)
                .OrderBy(s => s.DisplayName)
                .ToList();

            AvailableMarkings.Clear();
            foreach (var m in filtered) AvailableMarkings.Add(m);

            if (AvailableMarkings.Count > 0)
            {
                SelectedMarking = AvailableMarkings[0];
            }
        }

        /// <summary>
        /// Writes the strategy's defaults through the public properties so the bound boxes update,
        /// formatted to two decimals, e.g. 3.0 becomes "3.00". The flag is raised so each setter's
        /// TriggerPreviewUpdate returns early, then restored to its prior value so a call made
        /// during construction leaves it raised.
        /// </summary>
        private void UpdateUIState()
        {
            if (SelectedMarking == null) return;

            bool priorInit = _isInitializing;
            _isInitializing = true;

            MarkingWidth = SelectedMarking.DefaultWidth.ToString("F2");
            DashLength = SelectedMarking.DefaultDashLength.ToString("F2");
            Spacing = SelectedMarking.DefaultSpacing.ToString("F2");
            LineSpacing = SelectedMarking.DefaultLineSpacing.ToString("F2");
            
            var name = SelectedMarking.DisplayName;
            // Field visibility comes from fixed DisplayName lists; a name in none of them hides
            // all four fields. For example, "LFO-4" shows all four, while "LFO-3" shows only line
            // spacing.
            IsDashVisible = name == "LFO-2" || name == "LFO-4" || name == "LMS-2" || name == "MFR" || name == "LRE" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MAC" || name == "MCF";
            IsSpacingVisible = name == "LFO-2" || name == "LFO-4" || name == "LMS-2" || name == "MFR" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MAC" || name == "MCF";
            IsLineSpacingVisible = name == "LFO-3" || name == "LFO-4" || name == "MFR" || name == "FTP-1" || name == "MCI" || name == "LDP" || name == "MAC" || name == "MCF";
            IsInvertVisible = name == "LFO-4" || name == "LRE" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MCF";

            _isInitializing = priorInit;
        }

        /// <summary>
        /// Does nothing while initializing or with no marking. Otherwise it stops any pending tick
        /// and restarts the timer only when the mode has its inputs, clearing the preview instead
        /// when they are missing.
        /// </summary>
        private void TriggerPreviewUpdate()
        {
            if (_isInitializing || SelectedMarking == null) return;

            _previewTimer.Stop();

            // Só inicia o timer se a seleção estiver completa (evita flash de erro no Civil 3D sem dados)
            bool hasData = false;
            // Two-points mode needs both points away from the origin; if neither mode flag is set,
            // hasData stays false and the preview is cleared.
            if (IsAlignmentMode) hasData = _selectedAlignmentId != ObjectId.Null;
            else if (IsTwoPointsMode) hasData = _point1.DistanceTo(Point3d.Origin) > 0.001 && _point2.DistanceTo(Point3d.Origin) > 0.001;

            if (hasData)
            {
                _previewTimer.Start();
            }
            else
            {
                Civil3DService.ClearPreview();
            }
        }

        /// <summary>
        /// Stopping first makes the timer one-shot. The guard is repeated because state can change
        /// during the 300 ms wait. In two-points mode the alignment id is passed as Null and the
        /// points travel inside the config.
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            _previewTimer.Stop();
            if (_isInitializing || SelectedMarking == null) return;

            var alignmentId = IsAlignmentMode ? _selectedAlignmentId : ObjectId.Null;
            Civil3DService.UpdateRealTimePreview(SelectedMarking, alignmentId, GetCurrentConfig());
        }

        /// <summary>
        /// Clears the preview before prompting, then stores the picked pair. On cancel both points
        /// are reset to the origin, which marks them as unset.
        /// </summary>
        private void ExecuteSelectTwoPoints(object obj)
        {
            // Limpa o preview antigo antes de sair para clicar
            Civil3DService.ClearPreview();

            var points = Civil3DService.PromptForTwoPoints();
            if (points.HasValue)
            {
                _point1 = points.Value.Item1;
                _point2 = points.Value.Item2;
                TwoPointsStatus = "✓ Pontos capturados!";
            }
            else
            {
                _point1 = Point3d.Origin;
                _point2 = Point3d.Origin;
                TwoPointsStatus = "Seleção cancelada.";
            }
            
            // The point fields raise no change notification, so WPF is asked to re-evaluate
            // CanExecuteApply explicitly.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            
            // Dispara o preview com os novos pontos
            TriggerPreviewUpdate();
        }

        /// <summary>
        /// The success message is cleared after three seconds only if it is still showing, so a
        /// newer message set in the meantime is not wiped.
        /// </summary>
        private async void ExecuteApplyMarking(object obj)
        {
            var markingId = IsAlignmentMode ? _selectedAlignmentId : ObjectId.Null;
            Civil3DService.ApplyMarking(SelectedMarking, markingId, GetCurrentConfig());

            StatusMessage = "✓ Sinalização aplicada com sucesso!";
            await Task.Delay(3000);
            if (StatusMessage == "✓ Sinalização aplicada com sucesso!") StatusMessage = string.Empty;
        }

        /// <summary>
        /// In two-points mode only the first point is checked here, while the preview requires
        /// both.
        /// </summary>
        private bool CanExecuteApply(object obj)
        {
            // Valida se há Marcação Selecionada e se os IDs de contexto estão válidos para os modos
            if (SelectedMarking == null) return false;
            if (IsAlignmentMode) return _selectedAlignmentId != ObjectId.Null;
            return _point1.DistanceTo(Point3d.Origin) > 0.001;
        }

        /// <summary>
        /// Station values are parsed only in alignment mode and sent as zero otherwise; unparsable
        /// text falls back to the same defaults as the field initializers.
        /// </summary>
        private MarkingConfig GetCurrentConfig()
        {
            return new MarkingConfig
            {
                Mode = IsAlignmentMode ? Core.Models.InsertionMode.ByAlignment : Core.Models.InsertionMode.ByTwoPoints,
                Width = ParseInput(MarkingWidth, 0.15),
                DashLength = ParseInput(DashLength, 3.0),
                Spacing = ParseInput(Spacing, 6.0),
                LineSpacing = ParseInput(LineSpacing, 0.10),
                InitialOffset = ParseInput(InitialOffset, 0.0),
                LateralOffset = ParseInput(LateralOffset, 0.0),
                InvertSides = InvertSides,
                StartStation = IsAlignmentMode ? ParseInput(StartStation, 0.0) : 0,
                EndStation = IsAlignmentMode ? ParseInput(EndStation, 0.0) : 0,
                Point1 = _point1,
                Point2 = _point2
            };
        }

        /// <summary>
        /// A null result leaves the current selection as it was. A picked alignment already in the
        /// list is matched by Id and that existing item is selected, so the combo box binds to an
        /// instance it already holds.
        /// </summary>
        private void ExecuteSelectAlignment(object obj)
        {
            var al = Civil3DService.PromptForAlignment();
            if (al != null)
            {
                var existing = AvailableAlignments.FirstOrDefault(a => a.Id == al.Id);
                if (existing != null)
                    SelectedAlignment = existing;
                else
                {
                    AvailableAlignments.Add(al);
                    SelectedAlignment = al;
                }
            }
        }

        /// <summary>
        /// Prompts against the current alignment id, which may be Null; a cancelled prompt leaves
        /// the text unchanged.
        /// </summary>
        private void ExecuteSelectStartStation(object obj)
        {
            var st = Civil3DService.PromptForStation(_selectedAlignmentId);
            if (st.HasValue) StartStation = st.Value.ToString("F2");
        }

        /// <summary>
        /// Same flow as ExecuteSelectStartStation, writing the picked station to EndStation.
        /// </summary>
        private void ExecuteSelectEndStation(object obj)
        {
            var st = Civil3DService.PromptForStation(_selectedAlignmentId);
            if (st.HasValue) EndStation = st.Value.ToString("F2");
        }

        private void ExecuteToggleHelp(object obj) => IsHelpVisible = !IsHelpVisible;

        /// <summary>
        /// Commas become dots before parsing with the invariant culture, so "0,15" yields 0.15.
        /// Text that still fails, such as "1,234.5" (which becomes "1.234.5"), as well as blank
        /// input, returns defaultValue.
        /// </summary>
        private double ParseInput(string input, double defaultValue)
        {
            if (string.IsNullOrWhiteSpace(input)) return defaultValue;
            return double.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double val) ? val : defaultValue;
        }

        /// <summary>
        /// The commands are created once in the constructor and never replaced, so the view can
        /// bind to them without change notification.
        /// </summary>
        public ICommand SelectAlignmentCommand { get; }
        public ICommand ApplyMarkingCommand { get; }
        public ICommand SelectStartStationCommand { get; }
        public ICommand SelectEndStationCommand { get; }
        public ICommand ToggleHelpCommand { get; }
        public ICommand SelectTwoPointsCommand { get; }
    }
}

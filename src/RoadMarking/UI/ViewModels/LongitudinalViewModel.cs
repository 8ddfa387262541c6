/*
 * Backs the longitudinal-marking panel. It lists the marking strategies in the "Longitudinais"
 * category plus the drawing's alignments and surfaces, holds the user's parameters as editable
 * strings, and turns them into a MarkingConfig for Civil3DService. Every parameter or selection
 * change goes through TriggerPreviewUpdate, which restarts a 300 ms timer, so a burst of edits
 * yields one real-time preview once the timer fires. The _isInitializing flag mutes that preview
 * path while the constructor and UpdateUIState write several properties in a row. Preview and
 * Apply both build their config through GetCurrentConfig, so both use the same parsed values.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.MVVM;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace RoadMarking.UI.ViewModels
{
    public class LongitudinalViewModel : ObservableObject
    {
        private IMarkingStrategy _selectedMarking;
        /// <summary>
        /// Debounce timer: each change stops and restarts it, so the preview runs only after 300 ms
        /// pass with no further change. Three keystrokes 100 ms apart give one preview, 300 ms
        /// after the last one.
        /// </summary>
        private DispatcherTimer _previewTimer;
        private string _statusMessage;
        /// <summary>
        /// Cached id of the chosen alignment. ObjectId.Null means no alignment, which blocks both
        /// the preview and Apply, and is passed as-is to the station prompts.
        /// </summary>
        private ObjectId _selectedAlignmentId = ObjectId.Null;
        private bool _invertSides;
        /// <summary>
        /// While true, TriggerPreviewUpdate and PreviewTimer_Tick do nothing, and the
        /// SelectedAlignment setter skips copying the station range.
        /// </summary>
        private bool _isInitializing = true;

        public ObservableCollection<IMarkingStrategy> AvailableMarkings { get; set; } = new ObservableCollection<IMarkingStrategy>();
        public ObservableCollection<AlignmentItem> AvailableAlignments { get; set; } = new ObservableCollection<AlignmentItem>();

        public LongitudinalViewModel()
        {
            _isInitializing = true;

            // DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
            // preview call runs on the same thread as the property setters.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _previewTimer.Tick += PreviewTimer_Tick;

            SelectAlignmentCommand = new RelayCommand(ExecuteSelectAlignment);
            ApplyMarkingCommand = new RelayCommand(ExecuteApplyMarking, CanExecuteApply);
            SelectStartStationCommand = new RelayCommand(ExecuteSelectStartStation);
            SelectEndStationCommand = new RelayCommand(ExecuteSelectEndStation);

            // Opera as strategies filtradas para a aba longitudinal.
            var markings = MarkingFactory.GetAllMarkings()
                .Where(m => m.Category == "Longitudinais")
                .OrderBy(m => m.DisplayName)
                .ToList();
            
            foreach (var mark in markings)
            {
                AvailableMarkings.Add(mark);
            }

            // Busca silenciosa de entidades.
            var aligns = Civil3DService.GetAllAlignments();
            foreach (var align in aligns)
            {
                AvailableAlignments.Add(align);
            }

            // Selecting the first marking here runs UpdateUIState, which fills width, dash,
            // spacing and line spacing with that strategy's defaults and sets the visibility
            // flags. Its preview request is ignored because _isInitializing is still true.
            if (AvailableMarkings.Count > 0) 
                SelectedMarking = AvailableMarkings[0];

            AvailableSurfaces = new ObservableCollection<SurfaceItem>(Civil3DService.GetAllSurfaces());
            if (AvailableSurfaces.Count > 0)
                SelectedSurface = AvailableSurfaces[0];

            // The constructor selects no alignment, so the station fields stay "0.00" until the
            // user picks one, and ClearPreview removes any existing preview.
            _isInitializing = false;
            Civil3DService.ClearPreview();
        }

        public IMarkingStrategy SelectedMarking
        {
            get => _selectedMarking;
            set
            {
                // On a real change, the parameter fields are first reset to the new strategy's
                // defaults and only then is one preview requested. The preview therefore uses
                // those defaults, not the previous marking's values.
                if (SetProperty(ref _selectedMarking, value))
                {
                    UpdateUIState();
                    TriggerPreviewUpdate();
                }
            }
        }

        private AlignmentItem _selectedAlignment;
        public AlignmentItem SelectedAlignment
        {
            get => _selectedAlignment;
            set
            {
                if (SetProperty(ref _selectedAlignment, value))
                {
                    // The id is cached before the station setters below run, because their
                    // TriggerPreviewUpdate calls check _selectedAlignmentId. A null value resets
                    // it to ObjectId.Null, which clears the preview.
                    _selectedAlignmentId = value?.Id ?? ObjectId.Null;
                    if (value != null && !_isInitializing)
                    {
                        // Picking an alignment overwrites both station fields with its full range:
                        // 0 to 1250.5 gives "0.00" and "1250.50". ToString("F2") uses the current
                        // culture, so the text may carry a comma, which ParseInput accepts.
                        StartStation = value.StartingStation.ToString("F2");
                        EndStation = value.EndingStation.ToString("F2");
                    }
                    TriggerPreviewUpdate();
                }
            }
        }

        private ObservableCollection<SurfaceItem> _availableSurfaces;
        public ObservableCollection<SurfaceItem> AvailableSurfaces
        {
            get => _availableSurfaces;
            set => SetProperty(ref _availableSurfaces, value);
        }

        private SurfaceItem _selectedSurface;
        public SurfaceItem SelectedSurface
        {
            get => _selectedSurface;
            set
            {
                if (SetProperty(ref _selectedSurface, value))
                {
                    TriggerPreviewUpdate();
                }
            }
        }

        private bool _projectToSurface;
        public bool ProjectToSurface
        {
            get => _projectToSurface;
            set
            {
                if (SetProperty(ref _projectToSurface, value))
                {
                    TriggerPreviewUpdate();
                }
            }
        }

        // Propriedades de Controle de Interface.
        private bool _isDashVisible = true;
        private bool _isSpacingVisible = true;
        private bool _isLineSpacingVisible = true;
        private bool _isInvertVisible = true;

        public bool IsDashVisible { get => _isDashVisible; set => SetProperty(ref _isDashVisible, value); }
        public bool IsSpacingVisible { get => _isSpacingVisible; set => SetProperty(ref _isSpacingVisible, value); }
        public bool IsLineSpacingVisible { get => _isLineSpacingVisible; set => SetProperty(ref _isLineSpacingVisible, value); }
        public bool IsInvertVisible { get => _isInvertVisible; set => SetProperty(ref _isInvertVisible, value); }

        // Variáveis de parâmetros iniciadas com valores padrão.
        private string _markingWidth = "0.15";
        private string _dashLength = "3.0";
        private string _spacing = "6.0";
        private string _lineSpacing = "0.10";
        private string _startStation = "0.00";
        private string _endStation = "0.00";
        private string _initialOffset = "0.00";

        private string _lateralOffset = "0.00";

        /// <summary>
        /// Parameters are kept as strings so the user can type partial or comma-decimal text. They
        /// are parsed only when a config is built, and every change requests a debounced preview.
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

        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public bool InvertSides
        {
            get => _invertSides;
            set { if (SetProperty(ref _invertSides, value)) TriggerPreviewUpdate(); }
        }

        public ICommand SelectAlignmentCommand { get; }
        public ICommand ApplyMarkingCommand { get; }
        public ICommand SelectStartStationCommand { get; }
        public ICommand SelectEndStationCommand { get; }

        /// <summary>
        /// Loads the selected strategy's default dimensions into the four parameter fields and
        /// decides, by exact DisplayName match, which inputs the view shows. _isInitializing is
        /// forced true during the writes so they raise no preview requests. Its earlier value is
        /// restored afterwards, so a call made from the constructor stays muted.
        /// </summary>
        private void UpdateUIState()
        {
            if (SelectedMarking == null) return;

            bool wasInit = _isInitializing;
            _isInitializing = true;
            MarkingWidth = SelectedMarking.DefaultWidth.ToString("F2");
            DashLength = SelectedMarking.DefaultDashLength.ToString("F2");
            Spacing = SelectedMarking.DefaultSpacing.ToString("F2");
            LineSpacing = SelectedMarking.DefaultLineSpacing.ToString("F2");

            string name = SelectedMarking.DisplayName;

            // A name missing from a list hides that input. "LFO-3" shows only line spacing, "LRE"
            // shows dash and invert but not spacing, and a name in none of the lists hides all
            // four.
            IsDashVisible = name == "LFO-2" || name == "LFO-4" || name == "LMS-2" || name == "MFR" || name == "LRE" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MAC" || name == "MCF";
            IsSpacingVisible = name == "LFO-2" || name == "LFO-4" || name == "LMS-2" || name == "MFR" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MAC" || name == "MCF";
            IsLineSpacingVisible = name == "LFO-3" || name == "LFO-4" || name == "MFR" || name == "FTP-1" || name == "MCI" || name == "LDP" || name == "MAC" || name == "MCF";
            IsInvertVisible = name == "LFO-4" || name == "LRE" || name == "FTP-1" || name == "LDP" || name == "FTP-2" || name == "MCF";
            _isInitializing = wasInit;
        }

        /// <summary>
        /// Called by every setter that affects geometry. With an alignment it restarts the debounce
        /// timer; without one it clears the preview at once instead of waiting. Nothing happens
        /// during initialization or when no marking is selected.
        /// </summary>
        private void TriggerPreviewUpdate()
        {
            if (_isInitializing) return;

            if (SelectedMarking == null)
            {
                return;
            }

            // Stopping before Start restarts the 300 ms countdown from this latest change.
            _previewTimer.Stop();

            // Se o eixo foi clicado na View e coletado, dispara o preview geométrico.
            if (_selectedAlignmentId != ObjectId.Null)
            {
                _previewTimer.Start();
            }
            else
            {
                Civil3DService.ClearPreview();
            }
        }

        /// <summary>
        /// Runs once per pause in editing. It stops itself so it does not repeat every 300 ms, and
        /// it rechecks the state because the marking or alignment may have been cleared since the
        /// timer started.
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            _previewTimer.Stop();
            if (_isInitializing || SelectedMarking == null || _selectedAlignmentId == ObjectId.Null)
                return;

            Civil3DService.UpdateRealTimePreview(SelectedMarking, _selectedAlignmentId, GetCurrentConfig());
        }

        /// <summary>
        /// Builds its config through the same GetCurrentConfig as the preview. The success message
        /// shows for 3 seconds and is cleared only if no other message replaced it meanwhile. The
        /// awaited delay keeps the UI thread free during that wait.
        /// </summary>
        private async void ExecuteApplyMarking(object obj)
        {
            // Dispara a execução da sinalização no desenho via Service.
            Civil3DService.ApplyMarking(SelectedMarking, _selectedAlignmentId, GetCurrentConfig());

            StatusMessage = "✓ Sinalização aplicada com sucesso!";
            await Task.Delay(3000);
            if (StatusMessage == "✓ Sinalização aplicada com sucesso!") StatusMessage = string.Empty;
        }

        /// <summary>
        /// Apply needs a marking and an alignment. Stations, surface and parameter texts are not
        /// checked here.
        /// </summary>
        private bool CanExecuteApply(object obj)
        {
            return SelectedMarking != null && _selectedAlignmentId != ObjectId.Null;
        }

        /// <summary>
        /// Builds a new config from the current field texts, each parsed with a fallback equal to
        /// that field's initial value. Material comes from MarkingMaterialManager, reloaded on
        /// every call and keyed by the marking's DisplayName, with the strategy's default as
        /// fallback. Point1 and Point2 are set to the origin in this by-alignment mode.
        /// </summary>
        private MarkingConfig GetCurrentConfig()
        {
            var materialManager = MarkingMaterialManager.Load();
            return new MarkingConfig
            {
                Mode = Core.Models.InsertionMode.ByAlignment,
                Width = ParseInput(MarkingWidth, 0.15),
                DashLength = ParseInput(DashLength, 3.0),
                Spacing = ParseInput(Spacing, 6.0),
                LineSpacing = ParseInput(LineSpacing, 0.10),
                InitialOffset = ParseInput(InitialOffset, 0.0),
                LateralOffset = ParseInput(LateralOffset, 0.0),
                InvertSides = InvertSides,
                StartStation = ParseInput(StartStation, 0.0),
                EndStation = ParseInput(EndStation, 0.0),
                Material = materialManager.GetMaterialForStrategy(SelectedMarking?.DisplayName ?? "", SelectedMarking?.DefaultMaterial ?? "Tinta Acrílica"),
                ColorName = SelectedMarking?.DefaultColorName ?? "Branca",
                ColorIndex = SelectedMarking?.DefaultColorIndex ?? 7,
                ProjectToSurface = ProjectToSurface,
                TargetSurfaceId = SelectedSurface?.Id ?? ObjectId.Null,
                Point1 = Point3d.Origin,
                Point2 = Point3d.Origin
            };
        }

        /// <summary>
        /// Lets the user pick an alignment in the drawing; a null result changes nothing. A pick
        /// already in the list is matched by Id and the existing item is selected, so the list
        /// gains no duplicate and the selection is always an item of the list. A new pick is
        /// appended first.
        /// </summary>
        private void ExecuteSelectAlignment(object obj)
        {
            var selected = Civil3DService.PromptForAlignment();
            if (selected != null)
            {
                var existing = AvailableAlignments.FirstOrDefault(a => a.Id == selected.Id);
                if (existing != null)
                {
                    SelectedAlignment = existing;
                }
                else
                {
                    AvailableAlignments.Add(selected);
                    SelectedAlignment = selected;
                }
            }
        }

        /// <summary>
        /// A picked station is written as two-decimal text, which triggers a preview just like
        /// typing. A null result leaves the field unchanged. The cached id is passed even when it
        /// is ObjectId.Null.
        /// </summary>
        private void ExecuteSelectStartStation(object obj)
        {
            var station = Civil3DService.PromptForStation(_selectedAlignmentId);
            if (station.HasValue) StartStation = station.Value.ToString("F2");
        }

        private void ExecuteSelectEndStation(object obj)
        {
            var station = Civil3DService.PromptForStation(_selectedAlignmentId);
            if (station.HasValue) EndStation = station.Value.ToString("F2");
        }

        /// <summary>
        /// Accepts a comma or a period as the decimal separator, so "3,5" and "3.5" both give 3.5.
        /// Blank, whitespace or unparsable text returns defaultValue instead of throwing.
        /// NumberStyles.Any also allows a sign, so "-1" parses as -1.
        /// </summary>
        private double ParseInput(string input, double defaultValue)
        {
            if (string.IsNullOrWhiteSpace(input)) return defaultValue;
            if (double.TryParse(input.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double result))
                return result;
            return defaultValue;
        }
    }
}

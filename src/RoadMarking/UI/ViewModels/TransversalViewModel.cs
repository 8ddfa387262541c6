/*
 * Collects the inputs for one transverse road marking and turns them into a live preview and a
 * final placement in the AutoCAD drawing. The dialog's fields are held as text and flags. Picking
 * commands hide the window and prompt through Civil3DService for points, a direction, an alignment
 * or boundary objects. GetCurrentConfig converts everything into a MarkingConfig, which goes
 * either to the debounced preview (TriggerPreviewUpdate starts a 500 ms timer, and
 * PreviewTimer_Tick redraws) or to ApplyMarking. Choosing a strategy resets the dimension texts
 * and visibility flags by its DisplayName. Cleanup stops the timer and clears preview geometry
 * when the dialog closes.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.MVVM;
using RoadMarking.UI.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RoadMarking.UI.ViewModels
{
    /// <summary>
    /// View model bound by the dialog. Nearly every input setter acts only when SetProperty reports
    /// a change, and then routes to TriggerPreviewUpdate. Visibility setters only raise change
    /// notification and never schedule a preview.
    /// </summary>
    public class TransversalViewModel : ObservableObject
    {
        /// <summary>
        /// Holds only the strategies whose Category is "Transversais", filled once in the
        /// constructor.
        /// </summary>
        private ObservableCollection<IMarkingStrategy> _availableMarkings;
        private IMarkingStrategy _selectedMarking;

        /// <summary>
        /// Points are meaningful only while _isStartSet and _isEndSet are true. Origin is just the
        /// unset value.
        /// </summary>
        private Point3d _startPoint = Point3d.Origin;
        private Point3d _endPoint = Point3d.Origin;
        private bool _isStartSet;
        private bool _isEndSet;
        
        /// <summary>
        /// These start null and are filled from the selected strategy's defaults by UpdateUIState.
        /// Until then GetCurrentConfig falls back to the defaults passed to ParseInput.
        /// </summary>
        private string _markingWidth;
        private string _dashLength;
        private string _spacing;
        private string _lineSpacing;
        /// <summary>
        /// The dimension fields are held as text so that partial or invalid input can be typed.
        /// ParseInput converts them when a config is built.
        /// </summary>
        private string _initialOffset = "0.00";
        /// <summary>
        /// Never given a default, so a blank lateral offset reaches the config as 0.0 through
        /// ParseInput.
        /// </summary>
        private string _lateralOffset;
        /// <summary>
        /// Colour index of the main marking as text, parsed and truncated to int in
        /// GetCurrentConfig.
        /// </summary>
        private string _colorIndex;
        private bool _drawInMiddle;
        private bool _isDrawInMiddleVisible;
        private bool _invertSides;
        
        private ObservableCollection<SurfaceItem> _availableSurfaces;
        private SurfaceItem _selectedSurface;
        private bool _projectToSurface;

        /// <summary>
        /// Starts visible, but is overwritten by UpdateUIState as soon as any strategy is selected.
        /// </summary>
        private bool _isColorVisible = true;
        /// <summary>
        /// The same text is restored when a point pick is cancelled, so this is the label for the
        /// "no points" state.
        /// </summary>
        private string _bothPointsButtonText = "Definir Pontos de Inserção";
        private bool _isDashVisible;
        private bool _isSpacingVisible;
        private bool _isLineSpacingVisible;
        private bool _isInvertVisible;
        private bool _isFaixaElevadaVisible;

        /// <summary>
        /// The Faixa Elevada and triangle fields start with these texts. The fallbacks given to
        /// ParseInput in GetCurrentConfig apply only when a field is blank or cannot be parsed.
        /// </summary>
        private string _triangleBase = "0.80";
        private string _triangleHeight = "0.90";
        private string _rampWidth = "1.50";
        private string _separationLineWidth = "0.50";
        private string _triangleSpacing = "1.00";
        private string _triangleOffset = "0.10";
        private string _triangleColorIndex = "7";
        private string _internalRectColorIndex = "250";
        private string _rampColorIndex = "8";

        /// <summary>
        /// Null until the end of the constructor. Every method that touches it directly runs only
        /// after construction, and Cleanup uses a null-conditional call.
        /// </summary>
        private DispatcherTimer _previewTimer;
        /// <summary>
        /// Stays true through the constructor so that setting initial selections does not schedule
        /// a preview.
        /// </summary>
        private bool _isInitializing = true;

        private string _statusMessage;
        /// <summary>
        /// Decides whether GetCurrentConfig sends _customDirection or Vector2d.XAxis, and sets
        /// HasCustomDirection.
        /// </summary>
        private bool _isCustomDirectionSet;
        private string _customDirectionString = "Padrão (Perpendicular)";
        private string _directionButtonText = "Definir Direção";
        private bool _invertFlow;
        private bool _isInvertFlowVisible;
        private bool _isTwoWayTraffic;
        private bool _isOneWayTraffic;
        /// <summary>
        /// Unit vector from ExecuteSelectDirection. It is only read while _isCustomDirectionSet is
        /// true.
        /// </summary>
        private Vector2d _customDirection;

        private string _boundaryStatus = "Nenhum limite selecionado";
        private string _boundaryButtonText = "Definir Limites de Corte";
        /// <summary>
        /// Boundary objects picked in the drawing. The BoundaryIds setter keeps this non-null.
        /// </summary>
        private List<ObjectId> _boundaryIds = new List<ObjectId>();
        private string _boundaryOffset = "0.50";
        private bool _isLombadaVisible;
        private bool _isSipSymbolVisible;
        private bool _isBoundaryOffsetVisible;
        /// <summary>
        /// Default traffic option. The three traffic flags start with only this one true.
        /// </summary>
        private bool _isBothWaysFull = true;
        private string _lombadaBgColorIndex = "250"; // Default Gray
        /// <summary>
        /// Neutral colour, restored by ExecuteApplyMarking after the success message expires.
        /// </summary>
        private string _statusColor = "#6C757D";
        private bool _paintBackground = true;
        private bool _hasRetention;
        private string _retentionDistance = "1.80";
        private string _retentionWidth = "0.40";
        private bool _retentionOneWay;
        /// <summary>
        /// Retention defaults to the two-way option. The three retention flags start with only this
        /// one true.
        /// </summary>
        private bool _retentionTwoWay = true;
        private bool _retentionBoth;
        private bool _retentionInvertFlow;
        private bool _isPaintBackgroundVisible;
        private bool _hasSipSymbol;
        /// <summary>
        /// Starts equal to the first entry of SipSpeedLimitOptions. The text is passed to the
        /// config verbatim.
        /// </summary>
        private string _sipSpeedLimit = "V <= 60 km/h";
        /// <summary>
        /// Fixed choices offered for the SIP speed limit. The selected string itself becomes
        /// MarkingConfig.SipSpeedLimit.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> SipSpeedLimitOptions { get; } = new System.Collections.ObjectModel.ObservableCollection<string> { "V <= 60 km/h", "V > 60 km/h" };
        private string _sipOffset = "1.00";
        private bool _isRetentionVisible;
        /// <summary>
        /// True selects two-point insertion. IsByAlignment is its negation, so the two modes can
        /// never both be active.
        /// </summary>
        private bool _isByTwoPoints = true;
        /// <summary>
        /// ObjectId.Null means no alignment is chosen. Alignment-mode preview and Apply both stay
        /// blocked until a pick succeeds.
        /// </summary>
        private ObjectId _selectedAlignmentId = ObjectId.Null;
        /// <summary>
        /// Display text only. The config uses _selectedAlignmentId.
        /// </summary>
        private string _selectedAlignmentName = "Nenhum Selecionado";
        /// <summary>
        /// Starts null, so alignment mode cannot preview or apply until some non-blank text is
        /// typed. Unparsable text still passes that check and becomes 0.0.
        /// </summary>
        private string _startStation;
        private bool _isOffsetVisible;

        /// <summary>
        /// Changes geometry, so it reschedules the preview. Its visibility partner below does not.
        /// </summary>
        public bool DrawInMiddle { get => _drawInMiddle; set { if (SetProperty(ref _drawInMiddle, value)) TriggerPreviewUpdate(); } }
        /// <summary>
        /// Visibility flags like this one are set by UpdateUIState and do not feed the config.
        /// </summary>
        public bool IsDrawInMiddleVisible { get => _isDrawInMiddleVisible; set => SetProperty(ref _isDrawInMiddleVisible, value); }
        
        /// <summary>
        /// Enabled only when CanExecuteApply holds. UpdateUIState asks WPF to re-query it.
        /// </summary>
        public ICommand ApplyCommand { get; }
        public ICommand OpenSettingsCommand { get; }

        /// <summary>
        /// Display text only. GetCurrentConfig reads _customDirection and _isCustomDirectionSet,
        /// not this string.
        /// </summary>
        public string CustomDirectionString { get => _customDirectionString; set => SetProperty(ref _customDirectionString, value); }
        public string DirectionButtonText { get => _directionButtonText; set => SetProperty(ref _directionButtonText, value); }
        public ICommand SelectDirectionCommand { get; }
        public ICommand SelectBothPointsCommand { get; }
        public ICommand SelectColorCommand { get; }
        public ICommand SelectBoundariesCommand { get; }

        public string BoundaryStatus { get => _boundaryStatus; set => SetProperty(ref _boundaryStatus, value); }
        public string BoundaryButtonText { get => _boundaryButtonText; set => SetProperty(ref _boundaryButtonText, value); }
        public List<ObjectId> BoundaryIds
        {
            get => _boundaryIds;
            set
            {
                // A null list is replaced with an empty one, so consumers never see null. Every
                // assignment schedules a preview, even when the list is unchanged.
                var actualValue = value ?? new List<ObjectId>();
                _boundaryIds = actualValue;
                // For example, three picked boundaries give "Redefinir Limites (3 selecionados
                // ✓)", and an empty list restores the default label.
                BoundaryButtonText = actualValue.Count > 0 ? $"Redefinir Limites ({actualValue.Count} selecionados ✓)" : "Definir Limites de Corte";
                TriggerPreviewUpdate();
            }
        }

        /// <summary>
        /// The order is required. Commands come first, then strategies and surfaces are loaded, and
        /// initial selections are made while _isInitializing is true. The timer is created last,
        /// and the flag is cleared at the very end.
        /// </summary>
        public TransversalViewModel()
        {
            ApplyCommand = new RelayCommand(ExecuteApplyMarking, CanExecuteApply);
            // The settings command ignores its parameter. The picking commands expect the dialog
            // Window as the parameter, so they can hide it.
            OpenSettingsCommand = new RelayCommand(_ => ExecuteOpenSettings());
            SelectBothPointsCommand = new RelayCommand(ExecuteSelectBothPoints);
            SelectDirectionCommand = new RelayCommand(ExecuteSelectDirection);
            SelectColorCommand = new RelayCommand(ExecuteSelectColor);
            SelectAlignmentCommand = new RelayCommand(ExecuteSelectAlignment);
            SelectBoundariesCommand = new RelayCommand(ExecuteSelectBoundaries);

            // Strategies are loaded only when the factory is still empty, so opening the dialog
            // again does not load them a second time.
            if (!MarkingFactory.GetAllMarkings().Any())
            {
                MarkingFactory.LoadStrategies();
            }

            // Only strategies in the "Transversais" category are offered. With none,
            // SelectedMarking stays null, and both preview and apply stay disabled.
            var allMarkings = MarkingFactory.GetAllMarkings().Where(m => m.Category == "Transversais").ToList();
            AvailableMarkings = new ObservableCollection<IMarkingStrategy>(allMarkings);
            // Surfaces are read once here. Surfaces added to the drawing later do not appear until
            // a new view model is created.
            AvailableSurfaces = new ObservableCollection<SurfaceItem>(Civil3DService.GetAllSurfaces());
            
            if (AvailableSurfaces.Any())
            {
                // Goes through the setter, whose TriggerPreviewUpdate returns early because
                // _isInitializing is still true.
                SelectedSurface = AvailableSurfaces.First();
            }

            if (AvailableMarkings.Any())
            {
                // The setter runs UpdateUIState, which fills the dimension texts from this
                // strategy. Its saved flag restores true, so construction stays quiet.
                SelectedMarking = AvailableMarkings.First();
            }

            // Created after SelectedMarking has been assigned. That is only safe because
            // _isInitializing makes TriggerPreviewUpdate return before it touches the timer.
            _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _previewTimer.Tick += PreviewTimer_Tick;
            
            // Assigned to the field directly, so no change notification is raised for this initial
            // text.
            _statusMessage = "Aguardando ação...";
            
            // From here on property changes schedule previews. This first call schedules nothing
            // until points or an alignment are chosen.
            _isInitializing = false;
            TriggerPreviewUpdate();
        }

        public ObservableCollection<IMarkingStrategy> AvailableMarkings { get => _availableMarkings; set => SetProperty(ref _availableMarkings, value); }
        public ObservableCollection<SurfaceItem> AvailableSurfaces { get => _availableSurfaces; set => SetProperty(ref _availableSurfaces, value); }
        
        /// <summary>
        /// Changing the strategy overwrites width, dash, spacing, line spacing and colour with the
        /// new strategy's defaults. Any user edits to those fields are lost.
        /// </summary>
        public IMarkingStrategy SelectedMarking 
        { 
            get => _selectedMarking; 
            set 
            { 
                if (SetProperty(ref _selectedMarking, value)) 
                {
                    UpdateUIState();
                    TriggerPreviewUpdate(); 
                }
            } 
        }

        /// <summary>
        /// Feeds only TargetSurfaceId in the config. A null selection sends ObjectId.Null.
        /// </summary>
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
        
        public string BothPointsButtonText { get => _bothPointsButtonText; set => SetProperty(ref _bothPointsButtonText, value); }
        /// <summary>
        /// Each keystroke in these text fields restarts the debounce, so only the last edit in a
        /// burst is drawn.
        /// </summary>
        public string MarkingWidth { get => _markingWidth; set { if (SetProperty(ref _markingWidth, value)) TriggerPreviewUpdate(); } }
        public string DashLength { get => _dashLength; set { if (SetProperty(ref _dashLength, value)) TriggerPreviewUpdate(); } }
        public string Spacing { get => _spacing; set { if (SetProperty(ref _spacing, value)) TriggerPreviewUpdate(); } }
        public string LineSpacing { get => _lineSpacing; set { if (SetProperty(ref _lineSpacing, value)) TriggerPreviewUpdate(); } }
        public string InitialOffset { get => _initialOffset; set { if (SetProperty(ref _initialOffset, value)) TriggerPreviewUpdate(); } }
        public string BoundaryOffset { get => _boundaryOffset; set { if (SetProperty(ref _boundaryOffset, value)) TriggerPreviewUpdate(); } }
        public string LateralOffset { get => _lateralOffset; set { if (SetProperty(ref _lateralOffset, value)) TriggerPreviewUpdate(); } }
        public string ColorIndex { get => _colorIndex; set { if (SetProperty(ref _colorIndex, value)) TriggerPreviewUpdate(); } }

        public bool InvertSides { get => _invertSides; set { if (SetProperty(ref _invertSides, value)) TriggerPreviewUpdate(); } }

        public bool InvertFlow { get => _invertFlow; set { if (SetProperty(ref _invertFlow, value)) TriggerPreviewUpdate(); } }
        public bool IsInvertFlowVisible { get => _isInvertFlowVisible; set => SetProperty(ref _isInvertFlowVisible, value); }

        /// <summary>
        /// Setting this to false does not select another option, so all three traffic flags can be
        /// false together.
        /// </summary>
        public bool IsBothWaysFull 
        { 
            get => _isBothWaysFull; 
            set 
            { 
                if (SetProperty(ref _isBothWaysFull, value)) 
                {
                    // Exactly one of the three traffic options is true at a time. Setting one
                    // clears the other two. The cleared setters receive false, so they do not
                    // cascade back.
                    if (value) { IsOneWayTraffic = false; IsTwoWayTraffic = false; }
                    TriggerPreviewUpdate();
                } 
            } 
        }

        public bool IsTwoWayTraffic
        {
            get => _isTwoWayTraffic;
            // Selecting this while IsBothWaysFull is true runs the IsBothWaysFull setter, which
            // schedules a preview, and then schedules one itself. The timer is restarted twice,
            // but only one tick fires.
            set { if (SetProperty(ref _isTwoWayTraffic, value)) { if (value) { IsOneWayTraffic = false; IsBothWaysFull = false; } TriggerPreviewUpdate(); } }
        }

        public bool IsOneWayTraffic
        {
            get => _isOneWayTraffic;
            set { if (SetProperty(ref _isOneWayTraffic, value)) { if (value) { IsTwoWayTraffic = false; IsBothWaysFull = false; } TriggerPreviewUpdate(); } }
        }

        /// <summary>
        /// When true, the config carries TargetSurfaceId from SelectedSurface.
        /// </summary>
        public bool ProjectToSurface { get => _projectToSurface; set { if (SetProperty(ref _projectToSurface, value)) TriggerPreviewUpdate(); } }

        /// <summary>
        /// These triangle and ramp texts are always copied into the config, whatever strategy is
        /// selected. They are only shown while IsFaixaElevadaVisible is true.
        /// </summary>
        public string TriangleBase { get => _triangleBase; set { if (SetProperty(ref _triangleBase, value)) TriggerPreviewUpdate(); } }
        public string TriangleHeight { get => _triangleHeight; set { if (SetProperty(ref _triangleHeight, value)) TriggerPreviewUpdate(); } }
        public string RampWidth { get => _rampWidth; set { if (SetProperty(ref _rampWidth, value)) TriggerPreviewUpdate(); } }
        public string SeparationLineWidth { get => _separationLineWidth; set { if (SetProperty(ref _separationLineWidth, value)) TriggerPreviewUpdate(); } }
        public string TriangleSpacing { get => _triangleSpacing; set { if (SetProperty(ref _triangleSpacing, value)) TriggerPreviewUpdate(); } }
        public string TriangleOffset { get => _triangleOffset; set { if (SetProperty(ref _triangleOffset, value)) TriggerPreviewUpdate(); } }
        public string TriangleColorIndex { get => _triangleColorIndex; set { if (SetProperty(ref _triangleColorIndex, value)) TriggerPreviewUpdate(); } }
        public string InternalRectColorIndex { get => _internalRectColorIndex; set { if (SetProperty(ref _internalRectColorIndex, value)) TriggerPreviewUpdate(); } }
        public string RampColorIndex { get => _rampColorIndex; set { if (SetProperty(ref _rampColorIndex, value)) TriggerPreviewUpdate(); } }
        public bool IsFaixaElevadaVisible { get => _isFaixaElevadaVisible; set => SetProperty(ref _isFaixaElevadaVisible, value); }

        public bool IsLombadaVisible { get => _isLombadaVisible; set => SetProperty(ref _isLombadaVisible, value); }
        /// <summary>
        /// Becomes BackgroundColorIndex in the config, with 250 as the fallback when blank or
        /// unparsable.
        /// </summary>
        public string LombadaBgColorIndex { get => _lombadaBgColorIndex; set { if (SetProperty(ref _lombadaBgColorIndex, value)) TriggerPreviewUpdate(); } }

        public bool IsSipSymbolVisible { get => _isSipSymbolVisible; set => SetProperty(ref _isSipSymbolVisible, value); }
        public bool IsDashVisible { get => _isDashVisible; set => SetProperty(ref _isDashVisible, value); }
        public bool IsSpacingVisible { get => _isSpacingVisible; set => SetProperty(ref _isSpacingVisible, value); }
        public bool IsLineSpacingVisible { get => _isLineSpacingVisible; set => SetProperty(ref _isLineSpacingVisible, value); }
        public bool IsInvertVisible { get => _isInvertVisible; set => SetProperty(ref _isInvertVisible, value); }
        public bool IsColorVisible { get => _isColorVisible; set => SetProperty(ref _isColorVisible, value); }
        public bool IsBoundaryOffsetVisible { get => _isBoundaryOffsetVisible; set => SetProperty(ref _isBoundaryOffsetVisible, value); }
        /// <summary>
        /// Set by the picking commands and by Apply. ExecuteApplyMarking compares it with its own
        /// text before clearing it.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public string StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        /// <summary>
        /// Copied into the config unchanged. Its checkbox is shown only for MCC, Faixa Elevada and
        /// Lombada strategies.
        /// </summary>
        public bool PaintBackground { get => _paintBackground; set { if (SetProperty(ref _paintBackground, value)) TriggerPreviewUpdate(); } }
        public bool IsPaintBackgroundVisible { get => _isPaintBackgroundVisible; set => SetProperty(ref _isPaintBackgroundVisible, value); }

        /// <summary>
        /// Retention distance and width are parsed with fallbacks of 1.8 and 0.4.
        /// </summary>
        public bool HasRetention { get => _hasRetention; set { if (SetProperty(ref _hasRetention, value)) TriggerPreviewUpdate(); } }
        public string RetentionDistance { get => _retentionDistance; set { if (SetProperty(ref _retentionDistance, value)) TriggerPreviewUpdate(); } }
        public string RetentionWidth { get => _retentionWidth; set { if (SetProperty(ref _retentionWidth, value)) TriggerPreviewUpdate(); } }
        /// <summary>
        /// The three retention options follow the same rule: setting one to true clears the others.
        /// </summary>
        public bool RetentionOneWay { get => _retentionOneWay; set { if (SetProperty(ref _retentionOneWay, value)) { if (value) { RetentionTwoWay = false; RetentionBoth = false; } TriggerPreviewUpdate(); } } }
        public bool RetentionTwoWay { get => _retentionTwoWay; set { if (SetProperty(ref _retentionTwoWay, value)) { if (value) { RetentionOneWay = false; RetentionBoth = false; } TriggerPreviewUpdate(); } } }
        public bool RetentionBoth { get => _retentionBoth; set { if (SetProperty(ref _retentionBoth, value)) { if (value) { RetentionOneWay = false; RetentionTwoWay = false; } TriggerPreviewUpdate(); } } }
        public bool RetentionInvertFlow { get => _retentionInvertFlow; set { if (SetProperty(ref _retentionInvertFlow, value)) TriggerPreviewUpdate(); } }

        /// <summary>
        /// The SIP fields are always sent. The checkbox is shown only for LDP.
        /// </summary>
        public bool HasSipSymbol { get => _hasSipSymbol; set { if (SetProperty(ref _hasSipSymbol, value)) TriggerPreviewUpdate(); } }
        public string SipSpeedLimit { get => _sipSpeedLimit; set { if (SetProperty(ref _sipSpeedLimit, value)) TriggerPreviewUpdate(); } }
        public string SipOffset { get => _sipOffset; set { if (SetProperty(ref _sipOffset, value)) TriggerPreviewUpdate(); } }

        public bool IsRetentionVisible { get => _isRetentionVisible; set => SetProperty(ref _isRetentionVisible, value); }

        /// <summary>
        /// Recomputes field visibility and default values from SelectedMarking.DisplayName, then
        /// schedules a preview. For example, "Lombada Tipo A" sets isL, which shows dash, spacing,
        /// invert, offset, boundary offset, paint background and the Lombada panel, and hides the
        /// main colour picker.
        /// </summary>
        private void UpdateUIState()
        {
            if (SelectedMarking != null)
            {
                var name = SelectedMarking.DisplayName;
                IsOffsetVisible = name == "FTP-1" || name == "FTP-2" || name == "LDP" || IsByAlignment;
                // StartsWith catches every name beginning with "Lombada", not only Tipo A and Tipo
                // B.
                IsRetentionVisible = name == "FTP-1" || name == "FTP-2" || name == "Faixa Elevada" || name == "MCC" || name.StartsWith("Lombada");
            }
            else
            {
                // With no strategy, only these two flags change. Every other visibility flag keeps
                // its last value.
                IsOffsetVisible = true;
                IsRetentionVisible = false;
            }

            if (SelectedMarking != null)
            {
                // The defaults below each go through a setter that would restart the preview
                // timer. Forcing _isInitializing on makes all of them cheap, and the single
                // TriggerPreviewUpdate at the end redraws once. The previous flag is restored
                // rather than set to false, so a call made from the constructor stays suppressed.
                bool wasInitializing = _isInitializing;
                _isInitializing = true;
                
                // ToString("F2") uses the current culture, so 0.4 may appear as "0,40". ParseInput
                // turns the comma back into a dot, so this still reads back as 0.4.
                MarkingWidth = SelectedMarking.DefaultWidth.ToString("F2");
                DashLength = SelectedMarking.DefaultDashLength.ToString("F2");
                Spacing = SelectedMarking.DefaultSpacing.ToString("F2");
                LineSpacing = SelectedMarking.DefaultLineSpacing.ToString("F2");
                // The colour index has no decimal format because it is an integer ACI value.
                ColorIndex = SelectedMarking.DefaultColorIndex.ToString();

                string name = SelectedMarking.DisplayName;
                bool isL = name.StartsWith("Lombada");
                bool isElevada = name == "Faixa Elevada";
                
                IsDashVisible = (name == "FTP-1" || name == "LDP" || name == "Faixa Elevada") || isL;
                IsSpacingVisible = (name == "FTP-1" || name == "FTP-2" || name == "LDP" || name == "MCC" || name == "Faixa Elevada") || isL;
                IsLineSpacingVisible = name == "MCC";
                // Unlike isL, this lists only Lombada Tipo A and Tipo B, so any other Lombada name
                // has the invert option hidden.
                IsInvertVisible = name == "LDP" || name == "LRE" || name == "FTP-1" || name == "FTP-2" || name == "MCC" || name == "Faixa Elevada" || name == "Lombada Tipo A" || name == "Lombada Tipo B";
                // Shown for every strategy once one is selected.
                IsDrawInMiddleVisible = true;
                IsInvertFlowVisible = isElevada;
                IsOffsetVisible = (name == "FTP-1" || name == "FTP-2" || name == "LDP" || name == "MCC" || name == "Faixa Elevada" || IsByAlignment) || isL;
                IsBoundaryOffsetVisible = name == "FTP-1" || name == "FTP-2" || name == "MCC" || name == "Faixa Elevada" || isL;

                // Any name not listed, such as LRE, shows the main colour picker.
                IsColorVisible = name != "FTP-1" && name != "FTP-2" && name != "MCC" && name != "Faixa Elevada" && name != "Lombada Tipo A" && name != "Lombada Tipo B" && name != "LDP";
                
                IsPaintBackgroundVisible = name == "MCC" || name == "Faixa Elevada" || isL;
                IsLombadaVisible = isL;
                IsFaixaElevadaVisible = isElevada;
                IsSipSymbolVisible = name == "LDP";
                
                _isInitializing = wasInitializing;
            }

            // Runs even when SelectedMarking is null. TriggerPreviewUpdate then returns at once.
            TriggerPreviewUpdate();
            // Visibility and marking changes affect CanExecuteApply, so WPF is asked to re-query
            // the command state.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// ShowDialog blocks until the settings window closes. The preview is then rescheduled, so
        /// the next tick rebuilds the config, including the material, which GetCurrentConfig loads
        /// on every call.
        /// </summary>
        private void ExecuteOpenSettings()
        {
            var settingsView = new ProjectionSettingsView();
            settingsView.ShowDialog();
            TriggerPreviewUpdate();
        }

        private void ExecuteSelectColor(object obj)
        {
            try
            {
                // The command parameter names the colour property to edit. A null or non-string
                // parameter falls back to ColorIndex.
                string targetProperty = obj as string ?? "ColorIndex";
                string currentIndex = "2";

                // The same property names appear here and in the write-back chain below. Any name
                // that is not recognised reads and writes ColorIndex.
                if (targetProperty == "TriangleColorIndex") currentIndex = TriangleColorIndex;
                else if (targetProperty == "InternalRectColorIndex") currentIndex = InternalRectColorIndex;
                else if (targetProperty == "RampColorIndex") currentIndex = RampColorIndex;
                else if (targetProperty == "LombadaBgColorIndex") currentIndex = LombadaBgColorIndex;
                else currentIndex = ColorIndex;

                var colorDlg = new Autodesk.AutoCAD.Windows.ColorDialog();
                // ByBlock and ByLayer are left out of the dialog, so the result is read as a plain
                // ACI index.
                colorDlg.IncludeByBlockByLayer = false;

                // ACI 2 is the initial dialog colour whenever the current value is not a valid
                // short.
                short initVal = 2;
                if (short.TryParse(currentIndex, out short parsedIndex))
                {
                    initVal = parsedIndex;
                }

                // The dialog opens on the current ACI colour. For example, text "250" opens on
                // 250, and "abc" opens on 2.
                colorDlg.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, initVal);

                if (colorDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The new index is written back as text. The target property's setter then
                    // schedules the preview.
                    string newIndex = colorDlg.Color.ColorIndex.ToString();
                    if (targetProperty == "TriangleColorIndex") TriangleColorIndex = newIndex;
                    else if (targetProperty == "InternalRectColorIndex") InternalRectColorIndex = newIndex;
                    else if (targetProperty == "RampColorIndex") RampColorIndex = newIndex;
                    else if (targetProperty == "LombadaBgColorIndex") LombadaBgColorIndex = newIndex;
                    else ColorIndex = newIndex;
                }
            }
            catch (System.Exception ex)
            {
                // Failures are only logged. The status message and colour fields stay unchanged.
                RoadMarking.Infrastructure.Logger.Error("Erro ao abrir ColorDialog", ex);
            }
        }

        /// <summary>
        /// Lets the user pick two points whose direction replaces the default perpendicular
        /// orientation of the marking.
        /// </summary>
        private void ExecuteSelectDirection(object obj)
        {
            // The preview is stopped and cleared before the window hides, so no redraw runs while
            // the user is picking points in the drawing. The finally block always shows the window
            // again and schedules a fresh preview.
            _previewTimer.Stop();
            var window = obj as Window;
            window?.Hide();

            try
            {
                Civil3DService.ClearPreview();
                // PromptForPoint returns a nullable point. Null is treated as a cancelled pick.
                var p1 = Civil3DService.PromptForPoint("\nSelecione o PRIMEIRO ponto da direção da faixa: ");
                if (p1 != null)
                {
                    var p2 = Civil3DService.PromptForPoint("\nSelecione o SEGUNDO ponto da direção da faixa: ");
                    if (p2 != null)
                    {
                        // The direction is stored as a unit vector, so only the angle between the
                        // two picked points matters, not their distance.
                        _customDirection = new Vector2d(p2.Value.X - p1.Value.X, p2.Value.Y - p1.Value.Y).GetNormal();
                        _isCustomDirectionSet = true;
                        DirectionButtonText = "Redefinir Direção";
                        StatusMessage = "Ângulo de direção definido com sucesso.";
                    }
                }
                else
                {
                    // Cancelling the first point resets to the default direction. Cancelling only
                    // the second point keeps whatever direction was set before.
                    _isCustomDirectionSet = false;
                    DirectionButtonText = "Definir Direção";
                    StatusMessage = "Seleção de direção cancelada.";
                }
            }
            finally
            {
                window?.Show();
                window?.Focus();
                TriggerPreviewUpdate();
            }
        }

        /// <summary>
        /// Picks the start and end insertion points together. The window is hidden and any preview
        /// is cleared first, as in ExecuteSelectDirection.
        /// </summary>
        private void ExecuteSelectBothPoints(object obj)
        {
            _previewTimer.Stop();
            var window = obj as Window;
            window?.Hide();

            try
            {
                Civil3DService.ClearPreview();
                // A null result means the pick was cancelled, so both points are treated as unset.
                var points = Civil3DService.PromptForTwoPoints();
                if (points != null)
                {
                    // The first picked point becomes Point1 and the second Point2. The order is
                    // passed to the config as picked.
                    _startPoint = points.Value.Item1;
                    _endPoint = points.Value.Item2;
                    _isStartSet = true;
                    _isEndSet = true;
                    BothPointsButtonText = "Redefinir Pontos (Selecionados ✓)";
                    StatusMessage = "Pontos de inserção definidos com sucesso.";
                }
                else
                {
                    // Cancelling the pick clears both points. That disables Apply and clears the
                    // preview until new points are chosen.
                    _isStartSet = false;
                    _isEndSet = false;
                    BothPointsButtonText = "Definir Pontos de Inserção";
                    StatusMessage = "Seleção de pontos cancelada.";
                }
            }
            finally
            {
                window?.Show();
                window?.Focus();
                TriggerPreviewUpdate();
            }
        }

        /// <summary>
        /// Switching mode can change IsOffsetVisible and also what the preview needs before it can
        /// run.
        /// </summary>
        public bool IsByTwoPoints
        {
            get => _isByTwoPoints;
            set
            {
                if (SetProperty(ref _isByTwoPoints, value))
                {
                    // IsByAlignment is computed from this flag, so its change must be raised here.
                    // UpdateUIState then reapplies visibility, because the offset field depends on
                    // the mode.
                    OnPropertyChanged(nameof(IsByAlignment));
                    UpdateUIState();
                }
            }
        }

        /// <summary>
        /// Computed from IsByTwoPoints and has no field of its own. Change notification is raised
        /// from the IsByTwoPoints setter.
        /// </summary>
        public bool IsByAlignment => !IsByTwoPoints;

        public string SelectedAlignmentName
        {
            get => _selectedAlignmentName;
            set => SetProperty(ref _selectedAlignmentName, value);
        }

        public string StartStation
        {
            get => _startStation;
            set { if (SetProperty(ref _startStation, value)) TriggerPreviewUpdate(); }
        }

        public bool IsOffsetVisible
        {
            get => _isOffsetVisible;
            set => SetProperty(ref _isOffsetVisible, value);
        }

        public ICommand SelectAlignmentCommand { get; }

        /// <summary>
        /// Lets the user pick an alignment for alignment-mode insertion. StartStation must still be
        /// typed before preview or Apply is possible.
        /// </summary>
        private void ExecuteSelectAlignment(object obj)
        {
            _previewTimer.Stop();
            var window = obj as Window;
            window?.Hide();

            try
            {
                // The returned object supplies an Id and a Name. Only a non-null Id replaces the
                // stored selection.
                var alignment = RoadMarking.Infrastructure.Civil3D.Civil3DService.PromptForAlignment();
                // A cancelled or null pick keeps the previously selected alignment.
                if (alignment != null && alignment.Id != ObjectId.Null)
                {
                    _selectedAlignmentId = alignment.Id;
                    SelectedAlignmentName = alignment.Name;
                }
            }
            finally
            {
                window?.Show();
                window?.Focus();
                TriggerPreviewUpdate();
            }
        }

        /// <summary>
        /// Replaces the boundary list with the objects picked in the drawing.
        /// </summary>
        private void ExecuteSelectBoundaries(object obj)
        {
            _previewTimer.Stop();
            var window = obj as Window;
            window?.Hide();

            try
            {
                var ids = Civil3DService.PromptForBoundaries();
                if (ids != null && ids.Count > 0)
                {
                    BoundaryIds = ids;
                    StatusMessage = $"{ids.Count} limite(s) selecionado(s).";
                }
                else
                {
                    // An empty or failed pick clears previous boundaries instead of keeping them.
                    // The setter schedules a preview and the finally block schedules another, and
                    // the debounce merges them.
                    BoundaryIds = new List<ObjectId>();
                    StatusMessage = "Nenhum limite selecionado.";
                }
            }
            finally
            {
                window?.Show();
                window?.Focus();
                TriggerPreviewUpdate();
            }
        }

        /// <summary>
        /// Builds a new config from the current inputs on every call. Each text passes through
        /// ParseInput with its fallback. Colour indexes are cast to int, so "2.7" becomes 2, and a
        /// blank ColorIndex falls back to the strategy's default or 7.
        /// </summary>
        private MarkingConfig GetCurrentConfig()
        {
            return new MarkingConfig
            {
                Mode = IsByTwoPoints ? InsertionMode.ByTwoPoints : InsertionMode.ByAlignment,
                Width = ParseInput(MarkingWidth, 0.4),
                DashLength = ParseInput(DashLength, 0.4),
                Spacing = ParseInput(Spacing, 0.6),
                LineSpacing = ParseInput(LineSpacing, 0.0),
                InitialOffset = ParseInput(InitialOffset, 0.0),
                BoundaryOffset = ParseInput(BoundaryOffset, 0.5),
                LateralOffset = ParseInput(LateralOffset, 0.0),
                Material = Core.Models.MarkingMaterialManager.Load().GetMaterialForStrategy(
                    SelectedMarking?.DisplayName ?? "", 
                    SelectedMarking?.DefaultMaterial ?? "Tinta Acrílica"),
                ColorName = SelectedMarking?.DefaultColorName ?? "Branca",
                ColorIndex = (int)ParseInput(ColorIndex, SelectedMarking?.DefaultColorIndex ?? 7),
                BackgroundColorIndex = (int)ParseInput(LombadaBgColorIndex, 250),
                ProjectToSurface = ProjectToSurface,
                TargetSurfaceId = SelectedSurface?.Id ?? ObjectId.Null,
                BoundaryIds = BoundaryIds,
                Point1 = _startPoint,
                Point2 = _endPoint,
                StartStation = ParseInput(StartStation, 0.0),
                CustomDirection = _isCustomDirectionSet ? _customDirection : Vector2d.XAxis,
                HasCustomDirection = _isCustomDirectionSet,
                DrawInMiddle = DrawInMiddle,
                InvertSides = InvertSides,
                InvertFlow = InvertFlow,
                PaintBackground = PaintBackground,
                IsBothWaysFull = IsBothWaysFull,
                RetentionOneWay = RetentionOneWay,
                RetentionTwoWay = RetentionTwoWay,
                RetentionBoth = RetentionBoth,
                RetentionInvertFlow = RetentionInvertFlow,
                HasSipSymbol = HasSipSymbol,
                SipSpeedLimit = SipSpeedLimit,
                SipOffset = ParseInput(SipOffset, 1.0),
                TriangleBase = ParseInput(TriangleBase, 0.8),
                TriangleHeight = ParseInput(TriangleHeight, 0.9),
                RampWidth = ParseInput(RampWidth, 1.5),
                SeparationLineWidth = ParseInput(SeparationLineWidth, 0.2),
                TriangleSpacing = ParseInput(TriangleSpacing, 1.0),
                TriangleOffset = ParseInput(TriangleOffset, 0.1),
                TriangleColorIndex = (int)ParseInput(TriangleColorIndex, 7),
                InternalRectColorIndex = (int)ParseInput(InternalRectColorIndex, 250),
                RampColorIndex = (int)ParseInput(RampColorIndex, 8),
                IsTwoWayTraffic = IsTwoWayTraffic,
                IsOneWayTraffic = IsOneWayTraffic,
                HasRetention = HasRetention,
                RetentionDistance = ParseInput(RetentionDistance, 1.8),
                RetentionWidth = ParseInput(RetentionWidth, 0.4)
            };
        }

        /// <summary>
        /// Mirrors the preview conditions: two-points mode needs both points, and alignment mode
        /// needs an alignment and a non-blank station text.
        /// </summary>
        private bool CanExecuteApply(object obj)
        {
            // Apply is never possible without a strategy, whatever mode is selected.
            if (SelectedMarking == null) return false;
            
            if (IsByTwoPoints)
            {
                // Both flags are set and cleared together by ExecuteSelectBothPoints, so in
                // practice this checks for a completed pick.
                return _isStartSet && _isEndSet;
            }
            else
            {
                return _selectedAlignmentId != ObjectId.Null && !string.IsNullOrWhiteSpace(StartStation);
            }
        }

        /// <summary>
        /// Tick fires once per debounce. It stops itself and then repeats the validity checks,
        /// because the mode, points or alignment may have changed between the timer starting and
        /// the tick.
        /// </summary>
        private void PreviewTimer_Tick(object sender, EventArgs e)
        {
            // Stopping here makes the timer fire once per start, not every 500 ms.
            _previewTimer.Stop();
            if (_isInitializing || SelectedMarking == null) return;

            // Check validity
            if (IsByTwoPoints)
            {
                if (!_isStartSet || !_isEndSet) return;
            }
            else if (IsByAlignment)
            {
                if (_selectedAlignmentId == ObjectId.Null || string.IsNullOrWhiteSpace(StartStation)) return;
            }

            // In two-points mode a null alignment id is passed, so the service works from Point1
            // and Point2.
            var previewAlignmentId = IsByTwoPoints ? ObjectId.Null : _selectedAlignmentId;
            var config = GetCurrentConfig();
            
            // Uses the same strategy and config path as ExecuteApplyMarking, so the preview
            // matches what Apply would place with these inputs.
            Civil3DService.UpdateRealTimePreview(SelectedMarking, previewAlignmentId, config);
        }

        /// <summary>
        /// Debounces preview redraws. Every edit stops and restarts the 500 ms timer, so edits
        /// typed 200 ms apart produce one redraw 500 ms after the last edit. While the inputs are
        /// still incomplete, any old preview is cleared instead.
        /// </summary>
        private void TriggerPreviewUpdate()
        {
            // This guard is what keeps the constructor from touching _previewTimer before it
            // exists. Surface and marking are selected while _isInitializing is still true, and
            // the timer is only created afterwards.
            if (_isInitializing || SelectedMarking == null) return;
            // Stopping before any restart moves the deadline to 500 ms after this call, not after
            // the first edit.
            _previewTimer.Stop();

            bool canPreview = false;
            if (IsByTwoPoints)
            {
                canPreview = _isStartSet && _isEndSet;
            }
            else if (IsByAlignment)
            {
                canPreview = _selectedAlignmentId != ObjectId.Null && !string.IsNullOrWhiteSpace(StartStation);
            }

            if (canPreview)
            {
                // The redraw runs later on the dispatcher thread in PreviewTimer_Tick, not inside
                // the setter that called this.
                _previewTimer.Start();
            }
            else
            {
                // Runs on every edit made while inputs are incomplete, so a preview from earlier
                // valid inputs disappears once a point or alignment is lost.
                Civil3DService.ClearPreview();
            }
        }

        /// <summary>
        /// The status reset waits 3 seconds without blocking the dialog. It clears the message only
        /// if it still reads the success text, so a message set by a later action in the meantime
        /// is left alone.
        /// </summary>
        private async void ExecuteApplyMarking(object obj)
        {
            // The checks in CanExecuteApply have already passed when this command runs, so the
            // points or the alignment are in place.
            ObjectId alignmentId = IsByTwoPoints ? ObjectId.Null : _selectedAlignmentId;
            var config = GetCurrentConfig();

            // Runs synchronously on the UI thread. The success text is set only after ApplyMarking
            // returns, and any exception it throws is not caught here.
            Civil3DService.ApplyMarking(SelectedMarking, alignmentId, config);
            
            StatusColor = "#198754"; // Success
            StatusMessage = "✓ Faixa transversal aplicada!";
            // The await resumes on the WPF dispatcher thread, so the properties below are updated
            // on the UI thread.
            await Task.Delay(3000);
            if (StatusMessage == "✓ Faixa transversal aplicada!") 
            {
                StatusMessage = string.Empty;
                StatusColor = "#6C757D";
            }
        }

        private double ParseInput(string input, double defaultValue)
        {
            // Null, empty or whitespace-only text gives the caller's fallback, such as 0.5 for
            // BoundaryOffset.
            if (string.IsNullOrWhiteSpace(input)) return defaultValue;
            // Commas become dots before parsing with the invariant culture, so "1,5" reads as 1.5.
            // A value such as "1,234.5" becomes "1.234.5", fails to parse and returns the default.
            input = input.Replace(',', '.');
            // NumberStyles.Any also accepts surrounding spaces and exponents. For example, " 2,50
            // " gives 2.5 and "1e1" gives 10, and text that cannot be parsed returns defaultValue.
            return double.TryParse(input, NumberStyles.Any, CultureInfo.InvariantCulture, out double result) ? result : defaultValue;
        }

        /// <summary>
        /// Removes any preview geometry and stops a pending tick, so nothing is redrawn after the
        /// dialog closes.
        /// </summary>
        public void Cleanup()
        {
            // The preview is cleared even when no preview was drawn.
            Civil3DService.ClearPreview();
            // The null-conditional guard covers a call made before the timer exists.
            _previewTimer?.Stop();
        }
    }
}

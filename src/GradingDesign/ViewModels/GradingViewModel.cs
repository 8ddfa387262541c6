/*
 * Backs a WPF grading panel for a Civil 3D plug-in: bound properties copy their values into one
 * shared GradingParameters object and restart a 150 ms debounce timer. When the timer fires,
 * TriggerCalculation shifts the base polyline by any pending elevation offset, runs the
 * calculator, shows the volumes and redraws the grading lines. Commands select the base polyline
 * and region, refresh target surfaces, balance cut and fill by moving the base vertically, create
 * a surface, and finish. Nothing is calculated, balanced or committed until both a base polyline
 * and a target surface name are set.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using GradingDesign.Models;
using GradingDesign.Services.Interfaces;
using RelayCommandNoParam = SurfaceCav.ViewModels.RelayCommand;

namespace GradingDesign.ViewModels
{
    public class GradingViewModel : INotifyPropertyChanged
    {
        private readonly ICivil3DService _civilService;
        private readonly IGradingCalculatorService _calculatorService;
        
        /// <summary>
        /// Shared by every setter and command and passed whole to the calculator; each bound setter
        /// writes its field here as well as to its own backing field.
        /// </summary>
        private GradingParameters _currentParams;

        /// <summary>
        /// Debounce timer: each setter stops and restarts it, so a burst of slider changes produces
        /// one calculation 150 ms after the last change.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _debounceTimer;

        /// <summary>
        /// The part of ElevationOffset already applied to the base polyline through MoveEntityZ;
        /// TriggerCalculation moves only the difference between the two.
        /// </summary>
        private double _appliedOffset = 0;

        public GradingViewModel(ICivil3DService civilService, IGradingCalculatorService calculatorService)
        {
            _civilService = civilService;
            _calculatorService = calculatorService;
            _currentParams = new GradingParameters();

            _cutSlope = 50;
            _fillSlope = 50;
            _resolutionStep = 2.0;

            _useCutBenches = false;
            _cutMaxHeight = 4.0;
            _cutBenchWidth = 2.0;
            _cutBenchSlopePercent = -2.0;

            _useFillBenches = false;
            _fillMaxHeight = 4.0;
            _fillBenchWidth = 2.0;
            _fillBenchSlopePercent = -2.0;
            // Only the bench slopes are copied into _currentParams here; the other defaults above
            // go into backing fields only.
            _currentParams.CutBenchSlopePercent = _cutBenchSlopePercent;
            _currentParams.FillBenchSlopePercent = _fillBenchSlopePercent;

            StatusMessage = "Plugin carregado. Selecione a base e a superfície alvo.";
            
            AvailableSurfaces = new ObservableCollection<string>(_civilService.GetAvailableSurfaceNames());

            SelectBaseCommand = new RelayCommandNoParam(ExecuteSelectBase, null);
            CommitSurfaceCommand = new RelayCommandNoParam(ExecuteCommitSurface, null);
            FinishCommand = new RelayCommandNoParam(ExecuteFinish, null);
            RefreshSurfacesCommand = new RelayCommandNoParam(RefreshSurfaces, null);
            SelectRegionCommand = new RelayCommandNoParam(ExecuteSelectRegion, null);

            BalanceVolumesCommand = new RelayCommandNoParam(ExecuteBalanceVolumes, null);

            // RefreshSurfaces sets SelectedSurface, whose setter calls RestartTimer before the
            // timer exists, which is why RestartTimer checks for null.
            RefreshSurfaces();
            _debounceTimer = new System.Windows.Threading.DispatcherTimer();
            _debounceTimer.Interval = System.TimeSpan.FromMilliseconds(150);
            _debounceTimer.Tick += (sender, args) => {
                _debounceTimer.Stop();
                TriggerCalculation();
            };
        }

        /// <summary>
        /// Needs a base polyline first; the service returns start and end distances along it,
        /// region-only grading is switched on, and the result is recalculated at once rather than
        /// after the debounce delay.
        /// </summary>
        private void ExecuteSelectRegion()
        {
            if (_currentParams.BasePolylineId.IsNull)
            {
                StatusMessage = "Selecione a polilinha base primeiro.";
                return;
            }

            StatusMessage = "Selecione Início e Fim na polilinha...";
            if (_civilService.PromptForPolylineRegion(_currentParams.BasePolylineId, out double start, out double end))
            {
                StartDistance = start;
                EndDistance = end;
                GradeRegionOnly = true;
                StatusMessage = "Região definida com sucesso!";
                // The three setters above also restarted the timer, so one more calculation
                // follows about 150 ms later.
                TriggerCalculation();
            }
            else
            {
                StatusMessage = "Seleção de região cancelada.";
            }
        }

        private bool _gradeRegionOnly;
        public bool GradeRegionOnly
        {
            get => _gradeRegionOnly;
            set {
                _gradeRegionOnly = value; _currentParams.GradeRegionOnly = value;
                OnPropertyChanged(); RestartTimer();
            }
        }

        private double _startDistance;
        public double StartDistance
        {
            get => _startDistance;
            set { _startDistance = value; _currentParams.StartDistance = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _endDistance;
        public double EndDistance
        {
            get => _endDistance;
            set { _endDistance = value; _currentParams.EndDistance = value; OnPropertyChanged(); RestartTimer(); }
        }

        public ICommand SelectRegionCommand { get; }

        #region Propriedades UI (Propagando para o Modelo)

        private bool _useCutBenches;
        public bool UseCutBenches
        {
            get => _useCutBenches;
            set { _useCutBenches = value; _currentParams.UseCutBenches = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _cutMaxHeight;
        public double CutMaxHeight
        {
            get => _cutMaxHeight;
            set { _cutMaxHeight = value; _currentParams.CutMaxHeight = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _cutBenchWidth;
        public double CutBenchWidth
        {
            get => _cutBenchWidth;
            set { _cutBenchWidth = value; _currentParams.CutBenchWidth = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _cutBenchSlopePercent;
        public double CutBenchSlopePercent
        {
            get => _cutBenchSlopePercent;
            set { _cutBenchSlopePercent = value; _currentParams.CutBenchSlopePercent = value; OnPropertyChanged(); RestartTimer(); }
        }

        private bool _useFillBenches;
        public bool UseFillBenches
        {
            get => _useFillBenches;
            set { _useFillBenches = value; _currentParams.UseFillBenches = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _fillMaxHeight;
        public double FillMaxHeight
        {
            get => _fillMaxHeight;
            set { _fillMaxHeight = value; _currentParams.FillMaxHeight = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _fillBenchWidth;
        public double FillBenchWidth
        {
            get => _fillBenchWidth;
            set { _fillBenchWidth = value; _currentParams.FillBenchWidth = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _fillBenchSlopePercent;
        public double FillBenchSlopePercent
        {
            get => _fillBenchSlopePercent;
            set { _fillBenchSlopePercent = value; _currentParams.FillBenchSlopePercent = value; OnPropertyChanged(); RestartTimer(); }
        }

        public ICommand SelectBaseCommand { get; }
        public ICommand CommitSurfaceCommand { get; }
        public ICommand FinishCommand { get; }

        public ICommand BalanceVolumesCommand { get; }

        public ObservableCollection<string> AvailableSurfaces { get; set; }
        
        private string _selectedSurface;
        public string SelectedSurface
        {
            get => _selectedSurface;
            set { _selectedSurface = value; _currentParams.TargetSurfaceName = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _cutSlope;
        public double CutSlope
        {
            get => _cutSlope;
            set { _cutSlope = value; _currentParams.CutSlopePercent = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _fillSlope;
        public double FillSlope
        {
            get => _fillSlope;
            set { _fillSlope = value; _currentParams.FillSlopePercent = value; OnPropertyChanged(); RestartTimer(); }
        }

        private double _resolutionStep;
        public double ResolutionStep
        {
            get => _resolutionStep;
            set { _resolutionStep = value; _currentParams.ResolutionStep = value; OnPropertyChanged(); RestartTimer(); }
        }

        private string _statusMessage;
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        private double _cutVolume;
        public double CutVolume
        {
            get => _cutVolume;
            set { _cutVolume = value; OnPropertyChanged(); }
        }

        private double _fillVolume;
        public double FillVolume
        {
            get => _fillVolume;
            set { _fillVolume = value; OnPropertyChanged(); }
        }

        private double _netVolume;
        public double NetVolume
        {
            get => _netVolume;
            set { _netVolume = value; OnPropertyChanged(); }
        }

        private double _padArea;
        public double PadArea
        {
            get => _padArea;
            set { _padArea = value; OnPropertyChanged(); }
        }

        private double _padMinElevationDisplay;
        public double PadMinElevationDisplay
        {
            get => _padMinElevationDisplay;
            set { _padMinElevationDisplay = value; OnPropertyChanged(); }
        }

        private double _padMaxElevationDisplay;
        public double PadMaxElevationDisplay
        {
            get => _padMaxElevationDisplay;
            set { _padMaxElevationDisplay = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Stop followed by Start resets the interval, so the Tick fires only after the property
        /// stops changing for the full 150 ms.
        /// </summary>
        private void RestartTimer()
        {
            if (_debounceTimer != null)
            {
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
        }

        /// <summary>
        /// Uses the secant method to find a vertical shift of the base polyline where cut minus
        /// fill is within 1 m³. Each trial shift is applied with MoveEntityZ as a relative move,
        /// and the grading is recalculated.
        /// </summary>
        private async void ExecuteBalanceVolumes()
        {
            if (_currentParams.BasePolylineId.IsNull || string.IsNullOrEmpty(_currentParams.TargetSurfaceName)) return;

            StatusMessage = "Calculando equilíbrio de volumes... Aguarde.";
            // The await returns control to the dispatcher so the status text can be shown before
            // the calculation runs on the same thread.
            await Task.Delay(50);

            try
            {
                double tolerance = 1.0; 
                int maxIterations = 10;

                GradingResult initialResult = _calculatorService.CalculateGrading(_currentParams);
                double f0 = initialResult.CutVolume - initialResult.FillVolume;

                if (Math.Abs(f0) <= tolerance)
                {
                    StatusMessage = "Os volumes já estão perfeitamente equilibrados!";
                    // Returns without updating the displayed volumes or redrawing.
                    return;
                }

                // x0 and x1 are total shifts from the starting position; the first trial moves
                // half a unit up when cut exceeds fill, or half a unit down otherwise.
                double x0 = 0.0;
                double x1 = f0 > 0 ? 0.5 : -0.5; 
                
                _civilService.MoveEntityZ(_currentParams.BasePolylineId, x1 - x0);
                GradingResult r1 = _calculatorService.CalculateGrading(_currentParams);
                double f1 = r1.CutVolume - r1.FillVolume;

                int iter = 0;
                while (Math.Abs(f1) > tolerance && iter < maxIterations)
                {
                    iter++;
                    // If the last two differences are nearly equal, the secant denominator is
                    // close to zero, so the loop stops instead of taking a huge step.
                    if (Math.Abs(f1 - f0) < 0.001) break;

                    // Secant step. Example: f0 = 100 at x0 = 0 and f1 = 40 at x1 = 0.5 give x2 =
                    // 0.5 − 40 × (0.5 / −60) ≈ 0.833.
                    double x2 = x1 - f1 * ((x1 - x0) / (f1 - f0));

                    double movement = x2 - x1;
                    // Limits each step to 5 units in either direction, so a flat secant cannot
                    // throw the base far away.
                    if (movement > 5.0) movement = 5.0;
                    if (movement < -5.0) movement = -5.0;
                    x2 = x1 + movement;

                    // Moves by the step only, because the polyline already sits at x1.
                    _civilService.MoveEntityZ(_currentParams.BasePolylineId, x2 - x1);
                    GradingResult r2 = _calculatorService.CalculateGrading(_currentParams);
                    double f2 = r2.CutVolume - r2.FillVolume;

                    // Shifts the pair forward; r1 always holds the result for the current position
                    // x1, which is what gets displayed after the loop.
                    x0 = x1; f0 = f1; x1 = x2; f1 = f2;
                    r1 = r2;
                }

                // Atualiza Interface
                CutVolume = r1.CutVolume;
                FillVolume = r1.FillVolume;
                NetVolume = r1.NetVolume;
                PadArea = r1.PadArea2D;
                PadMinElevationDisplay = r1.PadMinElevation;
                PadMaxElevationDisplay = r1.PadMaxElevation;

                InvertDirection = InvertDirection;

                // Reset da escala vertical e offsets
                _appliedOffset = 0;
                // The balanced position becomes the new zero for the slider. With both offsets at
                // 0, the next TriggerCalculation sees no delta and does not undo the balancing
                // move.
                _elevationOffset = 0;
                OnPropertyChanged(nameof(ElevationOffset));
                MinElevation = -10.0;
                MaxElevation = 10.0;

                _civilService.DrawGradingLines(r1);
                // iter counts loop passes; the added one accounts for the first trial move made
                // before the loop.
                StatusMessage = $"Sucesso! Volumes equilibrados em {iter + 1} iterações (Dif. Final: {Math.Abs(f1):F2} m³).";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Erro ao equilibrar: " + ex.Message;
            }
        }

        /// <summary>
        /// A new base has not been moved by this panel, so both offsets and the slider range are
        /// reset before the first calculation.
        /// </summary>
        private void ExecuteSelectBase()
        {
            StatusMessage = "Selecione a polilinha no AutoCAD...";
            _currentParams.BasePolylineId = _civilService.PromptForBasePolyline();
            
            if (!_currentParams.BasePolylineId.IsNull)
            {
                _appliedOffset = 0;
                _elevationOffset = 0;
                MinElevation = -10.0;
                MaxElevation = 10.0;

                InvertDirection = InvertDirection; 

                OnPropertyChanged(nameof(ElevationOffset));
                StatusMessage = "Base capturada! Ajuste os sliders para projetar.";
                TriggerCalculation();
            }
            else StatusMessage = "Seleção cancelada.";
        }

        public ICommand RefreshSurfacesCommand { get; }
        /// <summary>
        /// Reloads surface names from the service. The previous selection is kept if it is still
        /// listed; otherwise the first name is chosen. If the list is empty, SelectedSurface keeps
        /// its old value.
        /// </summary>
        private void RefreshSurfaces()
        {
            string previouslySelected = SelectedSurface;
            
            AvailableSurfaces.Clear();
            var surfaces = _civilService.GetAvailableSurfaceNames();
            foreach (var s in surfaces)
            {
                AvailableSurfaces.Add(s);
            }

            // Tenta manter o valor digitado ou selecionado por último
            if (!string.IsNullOrEmpty(previouslySelected) && AvailableSurfaces.Contains(previouslySelected))
            {
                // Assigning the same value still runs the setter, so TargetSurfaceName is updated
                // and the timer restarts.
                SelectedSurface = previouslySelected;
            }
            else if (AvailableSurfaces.Count > 0)
            {
                // Só sobrescreve se a lista não tiver nada compatível com o que você digitou
                SelectedSurface = AvailableSurfaces[0]; 
            }
        }

        private double _minElevation;
        public double MinElevation
        {
            get => _minElevation;
            set { _minElevation = value; OnPropertyChanged(); }
        }

        private double _maxElevation;
        public double MaxElevation 
        {
             get => _maxElevation; 
             set { _maxElevation = value; OnPropertyChanged(); }
        }

        private double _elevationOffset;
        /// <summary>
        /// The offset is only stored here; the base polyline is moved later, when the debounced
        /// TriggerCalculation applies the difference from _appliedOffset.
        /// </summary>
        public double ElevationOffset
        {
            get => _elevationOffset;
            set
            {
                _elevationOffset = value;
                OnPropertyChanged();

                // Expande os limites na mesma direção
                if (_elevationOffset >= (MaxElevation - 1.0))
                {
                    MaxElevation += 10.0; // Empurra o teto para cima
                }
                if (_elevationOffset <= (MinElevation + 1.0))
                {
                    MinElevation -= 10.0; // Empurra o chão para baixo
                }

                RestartTimer();
            }
        }

        private bool _invertDirection;
        public bool InvertDirection
        {
            get => _invertDirection;
            set
            {
                // The setter acts only on a real change, so assigning the current value raises no
                // event and starts no recalculation.
                if (_invertDirection != value)
                {
                    _invertDirection = value;
                    _currentParams.InvertDirection = value;
                    OnPropertyChanged();
                    RestartTimer();
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs on the timer tick and directly after base or region selection. It does nothing
        /// until a base polyline and a target surface name are set.
        /// </summary>
        private void TriggerCalculation()
        {
            if (_currentParams.BasePolylineId.IsNull || string.IsNullOrEmpty(_currentParams.TargetSurfaceName))
                        return;

            try
            {
                // Example: ElevationOffset 2.5 with 1.0 already applied moves the polyline by 1.5
                // and records 2.5 as applied.
                double deltaOffset = _elevationOffset - _appliedOffset;
                // Changes smaller than 0.0001 are ignored, so no move is made when only other
                // parameters changed.
                if (System.Math.Abs(deltaOffset) > 0.0001)
                {
                    _civilService.MoveEntityZ(_currentParams.BasePolylineId, deltaOffset);
                    _appliedOffset = _elevationOffset;
                }

                GradingResult result = _calculatorService.CalculateGrading(_currentParams);
                
                // Atribuição silenciosa na tela
                CutVolume = result.CutVolume;
                FillVolume = result.FillVolume;
                NetVolume = result.NetVolume;
                PadArea = result.PadArea2D;
                PadMinElevationDisplay = result.PadMinElevation;
                PadMaxElevationDisplay = result.PadMaxElevation;

                // On success the status message is left unchanged; only errors are written to it.
                _civilService.DrawGradingLines(result);
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Erro no cálculo: " + ex.Message;
            }
        }

        /// <summary>
        /// Recalculates with the current parameters instead of reusing the last displayed result,
        /// then passes that result and the base polyline to the service to build a surface.
        /// </summary>
        private void ExecuteCommitSurface()
        {
            if (_currentParams.BasePolylineId.IsNull || string.IsNullOrEmpty(_currentParams.TargetSurfaceName))
            {
                StatusMessage = "Faltam parâmetros para gerar a superfície.";
                return;
            }

            // The name depends only on the time of day to the second. For example, 14:03:27 gives
            // "Plato_140327".
            string newSurfName = "Plato_" + System.DateTime.Now.ToString("HHmmss");

            try
            {
                GradingResult result = _calculatorService.CalculateGrading(_currentParams);
                _civilService.CreateGradingSurface(newSurfName, result, _currentParams.BasePolylineId);
                StatusMessage = $"Superfície '{newSurfName}' gerada com sucesso!";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Erro ao gerar: " + ex.Message;
            }
        }

        /// <summary>
        /// After the service commits, clearing the base id makes calculation, balancing and surface
        /// creation return early until a new base is selected.
        /// </summary>
        private void ExecuteFinish()
        {
            _civilService.CommitAndReset();
            _currentParams.BasePolylineId = ObjectId.Null; // Destrava para você inserir uma nova cava do zero
            StatusMessage = "Geometria finalizada! Pronto para projetar um novo platô.";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters call this with no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/*
 * Backs the ramp palette. Three pick commands fill the shared RampParameters through
 * ICivil3DService. Every pick or input edit then calls Recalculate, which runs
 * IGeometryService.CalculateRamp on those same parameters and has the service redraw the preview.
 * The computed GeometryResult is kept in _result, where the result properties and the surface
 * command read it. Nothing enforces an order of picks: the pipeline simply reruns on whatever has
 * been set so far. Finish hands the drawing to the service and clears the base, so the next ramp
 * starts from a new base pick.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GeometryDesign.Models;
using GeometryDesign.Services;
using RenreBex.Tools.Core.UI;

namespace GeometryDesign.ViewModels
{
    /// <summary>
    /// Exposes the ramp design to the palette. Every input setter writes RampParameters and the
    /// ramp is recomputed and redrawn at once.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly ICivil3DService _civilService;
        private readonly IGeometryService _geometryService;
        /// <summary>
        /// The one parameter object for the whole session. Setters and picks change it in place,
        /// and it is passed as is to both services on each recalculation.
        /// </summary>
        private readonly RampParameters _currentParams = new RampParameters();
        /// <summary>
        /// Replaced on each successful CalculateRamp. If that call throws, the previous result
        /// stays here and keeps feeding the result properties.
        /// </summary>
        private GeometryResult _result = new GeometryResult();
        private string _statusMessage = "Selecione a polilinha base, a polilinha alvo e o vértice inicial.";

        public MainViewModel(ICivil3DService civilService, IGeometryService geometryService)
        {
            _civilService = civilService;
            _geometryService = geometryService;

            // Each command ignores its parameter and forwards to a private handler.
            SelectBaseCommand = new RelayCommand(_ => ExecuteSelectBase());
            SelectTargetCommand = new RelayCommand(_ => ExecuteSelectTarget());
            SelectVertexCommand = new RelayCommand(_ => ExecuteSelectVertex());
            GenerateSurfaceCommand = new RelayCommand(_ => ExecuteGenerateSurface());
            FinishCommand = new RelayCommand(_ => ExecuteFinish());
        }

        public ICommand SelectBaseCommand { get; }
        public ICommand SelectTargetCommand { get; }
        public ICommand SelectVertexCommand { get; }
        public ICommand GenerateSurfaceCommand { get; }
        public ICommand FinishCommand { get; }

        #region Entradas (gravadas em RampParameters)

        /// <summary>
        /// Every input setter keeps the same order: store in _currentParams, notify the binding,
        /// then Recalculate, so a single edit runs the whole pipeline and redraw. There is no
        /// equality check, so setting the same value again still recalculates.
        /// </summary>
        public double VertexOffset
        {
            get => _currentParams.VertexOffset;
            set { _currentParams.VertexOffset = value; OnPropertyChanged(); Recalculate(); }
        }

        public bool InvertDirection
        {
            get => _currentParams.InvertDirection;
            set { _currentParams.InvertDirection = value; OnPropertyChanged(); Recalculate(); }
        }

        public bool InvertSide
        {
            get => _currentParams.InvertSide;
            set { _currentParams.InvertSide = value; OnPropertyChanged(); Recalculate(); }
        }

        public double Width
        {
            get => _currentParams.Width;
            set { _currentParams.Width = value; OnPropertyChanged(); Recalculate(); }
        }

        public double SideSlope
        {
            get => _currentParams.SideSlope;
            set { _currentParams.SideSlope = value; OnPropertyChanged(); Recalculate(); }
        }

        /// <summary>A fraction, as RampParameters holds it: 0.1 is a 10% grade.</summary>
        public double RampSlope
        {
            get => _currentParams.RampSlope;
            set { _currentParams.RampSlope = value; OnPropertyChanged(); Recalculate(); }
        }

        public double FilletRadius
        {
            get => _currentParams.FilletRadius;
            set { _currentParams.FilletRadius = value; OnPropertyChanged(); Recalculate(); }
        }

        public double LateralOffset
        {
            get => _currentParams.LateralOffset;
            set { _currentParams.LateralOffset = value; OnPropertyChanged(); Recalculate(); }
        }

        public double LengthL
        {
            get => _currentParams.LengthL;
            set { _currentParams.LengthL = value; OnPropertyChanged(); Recalculate(); }
        }

        public double LengthT
        {
            get => _currentParams.LengthT;
            set { _currentParams.LengthT = value; OnPropertyChanged(); Recalculate(); }
        }

        #endregion

        #region Resultados

        /// <summary>
        /// These read _result and have no setters. Recalculate raises their change notifications by
        /// name, because replacing _result raises none by itself.
        /// </summary>
        public double RampSlopePercent => _result.RampSlopePercent;
        public double RampLength2D => _result.RampLength2D;
        public double RampLength3D => _result.RampLength3D;
        public double DeltaZ => _result.DeltaZ;

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        #endregion

        private void ExecuteSelectBase()
        {
            ObjectId id = _civilService.PromptForPolyline("Selecione a polilinha base:");
            // On cancel the stored base is left as it was, so the earlier pick and its preview
            // remain.
            if (id.IsNull) { StatusMessage = "Seleção cancelada."; return; }
            _currentParams.BasePolylineId = id;
            StatusMessage = "Base capturada.";
            Recalculate();
        }

        private void ExecuteSelectTarget()
        {
            ObjectId id = _civilService.PromptForPolyline("Selecione a polilinha alvo:");
            if (id.IsNull) { StatusMessage = "Seleção cancelada."; return; }
            _currentParams.TargetPolylineId = id;
            StatusMessage = "Alvo capturado.";
            Recalculate();
        }

        private void ExecuteSelectVertex()
        {
            Point3d vertex = _civilService.PromptForVertex("Clique no vértice inicial da rampa:");
            // The service gives the origin for a cancelled pick.
            if (vertex == Point3d.Origin) { StatusMessage = "Seleção cancelada."; return; }
            _currentParams.StartVertex = vertex;
            StatusMessage = "Vértice inicial capturado.";
            Recalculate();
        }

        /// <summary>Runs the pipeline on the current parameters and redraws the preview.</summary>
        private void Recalculate()
        {
            try
            {
                // If this throws, _result and the drawing keep the previous ramp. Only
                // InvalidOperationException is caught here; any other exception leaves the method.
                _result = _geometryService.CalculateRamp(_currentParams);
                _civilService.UpdateRampDrawing(_result, _currentParams);
                // An invalid result changes no status, so the last message, such as a pick
                // confirmation, stays on screen.
                if (_result.IsValid) StatusMessage = "Rampa atualizada.";
            }
            catch (InvalidOperationException ex)
            {
                StatusMessage = "Erro no cálculo: " + ex.Message;
            }
            // Raised after the try block, so the panel refreshes both on success and on a caught
            // error.
            OnPropertyChanged(nameof(RampSlopePercent));
            OnPropertyChanged(nameof(RampLength2D));
            OnPropertyChanged(nameof(RampLength3D));
            OnPropertyChanged(nameof(DeltaZ));
        }

        private void ExecuteGenerateSurface()
        {
            // Tests the result of the last recalculation, or the fresh one left by Finish.
            if (!_result.IsValid) { StatusMessage = "Não há rampa para gerar a superfície."; return; }
            _civilService.GenerateSurface();
            StatusMessage = "Superfície gerada.";
        }

        private void ExecuteFinish()
        {
            // The target polyline, the start vertex and all inputs are kept; only the base and the
            // result are reset.
            _civilService.CommitAndReset();
            // With no base the pipeline returns an empty result, so edits draw nothing until a new base is picked.
            _currentParams.BasePolylineId = ObjectId.Null;
            // A fresh result, so GenerateSurface no longer sees the finished ramp's result.
            _result = new GeometryResult();
            StatusMessage = "Rampa finalizada! Selecione uma nova base para outra rampa.";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Setters call it with no argument, so CallerMemberName fills in the property's own name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

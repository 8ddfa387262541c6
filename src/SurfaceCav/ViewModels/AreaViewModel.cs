/*
 * Drives a window that lists the drawing's TIN surfaces, builds an area and volume table by
 * elevation for the chosen surface at a typed interval, charts it and exports it to Excel. Surface
 * lists come from TinSurfaceService and are reloaded once its change notifications settle. Any
 * change of surface, interval or surface list clears the current results through Invalidate. A
 * revision counter and a busy flag tie the steps together: both commands are disabled while one
 * runs, and results from a calculation whose revision has moved on are dropped. Dispose detaches
 * everything and also runs when the service reports that the document is gone.
 */
using Autodesk.AutoCAD.DatabaseServices;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using Microsoft.Win32;
using SurfaceCav.Calculation;
using SurfaceCav.Models;
using SurfaceCav.Services;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace SurfaceCav.ViewModels
{
    public sealed class AreaViewModel : ViewModelBase, IDisposable
    {
        private readonly TinSurfaceService _service;
        /// <summary>
        /// Debounce timer, restarted on each surface change notification, that fires a single
        /// reload 300 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer;
        private SurfaceModel? _selectedSurface;
        private bool _disposed, _busy;
        /// <summary>
        /// Incremented by Invalidate and Dispose; Calculate compares it with the value it captured
        /// to tell whether its results are still wanted.
        /// </summary>
        private int _revision;
        private string _intervalText = "1";
        private string _statusMessage =
            "Selecione uma superfície TIN. Unidades do desenho: metros.";

        public ObservableCollection<SurfaceModel> Surfaces { get; } = [];
        public ObservableCollection<ElevationArea> Data { get; } = [];
        public ObservableCollection<ISeries> Series { get; } = [];
        public ObservableCollection<Axis> XAxes { get; } = [];
        public ObservableCollection<Axis> YAxes { get; } = [];
        public ICommand CalculateCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public event Action? CloseRequested;

        public AreaViewModel()
        {
            _service = new TinSurfaceService();

            _refreshTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _refreshTimer.Tick += RefreshSurfaces;

            _service.SurfacesChanged += OnSurfacesChanged;
            _service.DocumentUnavailable += OnDocumentUnavailable;

            // WPF re-queries these guards after each CommandManager.InvalidateRequerySuggested
            // call, so every change to _busy, the selection or Data is followed by one.
            CalculateCommand = new RelayCommand(
                Calculate,
                () => !_disposed && !_busy && SelectedSurface is not null);

            ExportExcelCommand = new RelayCommand(
                ExportExcel,
                () => !_disposed && !_busy && Data.Count > 0);

            // If the first load fails, Dispose detaches the service events and disposes the
            // service before the exception propagates, because the caller never receives this
            // instance to dispose it.
            try
            {
                LoadSurfaces();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public SurfaceModel? SelectedSurface
        {
            get => _selectedSurface;
            set
            {
                _selectedSurface = value;
                OnPropertyChanged();
                // Every new selection, including the one LoadSurfaces makes on reload, discards
                // results computed for the previous one.
                Invalidate();
            }
        }

        public string IntervalText
        {
            get => _intervalText;
            set
            {
                _intervalText = value;
                OnPropertyChanged();
                // Editing the interval also clears results, so any rows in Data match the current
                // IntervalText.
                Invalidate();
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                _statusMessage = value;
                OnPropertyChanged();
            }
        }

        private void Invalidate()
        {
            _revision++;
            Data.Clear();
            Series.Clear();
            XAxes.Clear();
            YAxes.Clear();
            StatusMessage =
                "Clique em Calcular para atualizar a CAV. Unidades do desenho: metros.";
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnSurfacesChanged()
        {
            // Ignored after disposal so the timer is not restarted.
            if (_disposed) return;

            // O AutoCAD pode disparar esse evento várias vezes em sequência
            // durante uma única ação. Evitamos varrer o desenho a cada
            // notificação; aguardamos um curto intervalo quieto.
            Invalidate();
            _refreshTimer.Stop();
            // Stop then Start restarts the countdown: events at 0, 100 and 200 ms lead to one
            // reload at 500 ms.
            _refreshTimer.Start();
        }

        private void RefreshSurfaces(object? sender, EventArgs args)
        {
            // DispatcherTimer repeats until stopped, so stopping it here gives one reload per
            // burst of events.
            _refreshTimer.Stop();
            if (_disposed) return;

            try
            {
                LoadSurfaces();
            }
            catch (Exception ex)
            {
                // Mantém a janela aberta e deixa a ação do usuário terminar.
                StatusMessage = ex.Message;
            }
        }

        private void LoadSurfaces()
        {
            // Matching by Id keeps the user's surface selected across a reload; if it no longer
            // exists, or nothing was selected, the selection becomes null.
            var selectedId = _selectedSurface?.Id;
            var surfaces = _service.GetAllTinSurfaces();

            Surfaces.Clear();
            foreach (var surface in surfaces) Surfaces.Add(surface);

            SelectedSurface = Surfaces.FirstOrDefault(
                s => selectedId.HasValue && s.Id == selectedId.Value);

            // This check comes after the SelectedSurface assignment because that setter, through
            // Invalidate, overwrites StatusMessage.
            if (Surfaces.Count == 0)
            {
                StatusMessage = "Nenhuma superfície TIN encontrada neste desenho.";
            }
        }

        private void OnDocumentUnavailable()
        {
            // Dispose runs before CloseRequested so no service event reaches this view model while
            // listeners close the window.
            Dispose();
            CloseRequested?.Invoke();
        }

        private void Calculate()
        {
            if (_busy || _disposed || SelectedSurface is null) return;

            // Clearing first removes old rows and bumps _revision; the value captured next
            // identifies this run.
            Invalidate();
            var revision = _revision;
            _busy = true;
            CommandManager.InvalidateRequerySuggested();

            try
            {
                // Parsing uses the Windows culture, so "0,5" in a comma-decimal locale gives 0.5;
                // text, zero, negatives and values failing CavCalculator.IsFinite end up in the
                // catch below as a status message.
                if (!double.TryParse(
                        IntervalText, NumberStyles.Float,
                        CultureInfo.CurrentCulture, out double interval) ||
                    !CavCalculator.IsFinite(interval) || interval <= 0)
                {
                    throw new ArgumentException(
                        "Informe um intervalo positivo, usando o separador decimal do Windows.");
                }

                StatusMessage = "Lendo superfície e calculando CAV…";
                var result = _service.GetAreasByElevations(SelectedSurface.Id, interval);

                // If Dispose or Invalidate ran while the service call was working, the revision no
                // longer matches and the rows are dropped.
                if (_disposed || revision != _revision) return;
                foreach (var row in result) Data.Add(row);
                UpdateChart();
                StatusMessage =
                    $"{result.Count} cotas. Volume aproximado pelo método trapezoidal; unidades em metros.";
            }
            catch (Exception ex)
            {
                // Errors from a stale or disposed run are dropped the same way, so they cannot
                // overwrite a newer status.
                if (!_disposed && revision == _revision)
                {
                    StatusMessage = "Erro: " + ex.Message;
                }
            }
            finally
            {
                // Runs on every path, including the early return for stale results, so the
                // commands are re-enabled.
                _busy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Runs as an async void command handler; each exception from the try body is caught below,
        /// so none reaches the dispatcher.
        /// </summary>
        private async void ExportExcel()
        {
            if (_busy || _disposed || Data.Count == 0) return;

            // _busy disables both commands for the whole export, including while the save dialog
            // is open.
            _busy = true;
            CommandManager.InvalidateRequerySuggested();

            try
            {
                var dialog = new SaveFileDialog
                {
                    Filter = "Excel (*.xlsx)|*.xlsx",
                    FileName = "CAV.xlsx",
                    DefaultExt = ".xlsx",
                    AddExtension = true
                };
                // Rechecked after the modal dialog because the document can become unavailable,
                // disposing this instance, while the dialog is open.
                if (dialog.ShowDialog() != true || _disposed || Data.Count == 0)
                {
                    return;
                }

                // Rows are copied into new objects so the background export reads its own list
                // rather than the UI-bound collection.
                var snapshot = Data
                    .Select(row => new ElevationArea
                    {
                        Elevation = row.Elevation,
                        Area = row.Area,
                        VolumeIncremental = row.VolumeIncremental,
                        Volume = row.Volume
                    })
                    .ToList();

                // Data is non-empty only after Calculate parsed this same text, since editing
                // IntervalText clears Data; the value goes into the report info.
                double interval = double.Parse(
                    IntervalText, NumberStyles.Float, CultureInfo.CurrentCulture);
                var report = new CavReportInfo
                {
                    SurfaceName = SelectedSurface?.Name ?? "Não informada",
                    DrawingName = _service.DrawingName,
                    ElevationInterval = interval,
                    GeneratedAt = DateTime.Now
                };

                // The workbook is written on a thread-pool thread; the await resumes on the UI
                // thread, where StatusMessage and MessageBox are used.
                await Task.Run(() =>
                    new ExcelExporter().ExportToPath(snapshot, dialog.FileName, report));

                // Disposal during the export skips the status update and prompt; the file has
                // already been written.
                if (_disposed) return;
                StatusMessage = "Excel exportado: " + dialog.FileName;
                if (MessageBox.Show(
                        "Relatório exportado com sucesso.\n\nGostaria de abrir o relatório agora?",
                        "Exportação CAV",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }

                try
                {
                    // UseShellExecute opens the file with whatever application the shell
                    // associates with it.
                    var startInfo = new System.Diagnostics.ProcessStartInfo(dialog.FileName)
                    {
                        UseShellExecute = true
                    };
                    System.Diagnostics.Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    // A failure to open is reported on its own, leaving the success status in
                    // place.
                    MessageBox.Show(
                        $"O relatório foi salvo, mas não foi possível abri-lo.\n\n{dialog.FileName}\n\n{ex.Message}",
                        "Abrir relatório CAV",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                if (!_disposed) StatusMessage = "Erro ao exportar: " + ex.Message;
            }
            finally
            {
                _busy = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        private void UpdateChart()
        {
            Series.Clear();
            XAxes.Clear();
            YAxes.Clear();
            // With no rows the chart is left empty instead of being built from nothing.
            if (Data.Count == 0) return;

            var presentation = new CavChartPresentation(Data);
            foreach (var series in presentation.Series) Series.Add(series);
            foreach (var axis in presentation.XAxes) XAxes.Add(axis);
            foreach (var axis in presentation.YAxes) YAxes.Add(axis);
        }

        public void Dispose()
        {
            // Repeat calls return at once, so both the constructor's failure path and
            // OnDocumentUnavailable can call it.
            if (_disposed) return;

            _disposed = true;
            // Bumping the revision makes an in-flight Calculate discard its result or error.
            _revision++;
            _refreshTimer.Stop();
            _refreshTimer.Tick -= RefreshSurfaces;
            _service.SurfacesChanged -= OnSurfacesChanged;
            _service.DocumentUnavailable -= OnDocumentUnavailable;
            // The service was created by this view model, so it is disposed last, after its events
            // are detached.
            _service.Dispose();
        }
    }
}

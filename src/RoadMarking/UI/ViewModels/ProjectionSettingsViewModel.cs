/*
 * Edits the projection preferences in a dialog. The constructor loads ProjectionSettings through
 * SettingsManager and copies each value into its own bindable property, so edits touch only those
 * copies. Save writes them back into the loaded object, persists it and closes the window with
 * DialogResult true; Cancel closes with false and writes nothing. The property-set and layer lists
 * come from the current drawing, and any saved name missing from them is added so the view can
 * still show it.
 */
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Civil3D;
using RoadMarking.UI.MVVM;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace RoadMarking.UI.ViewModels
{
    public class ProjectionSettingsViewModel : ObservableObject
    {
        private ProjectionSettings _settings;

        private double _deltaElevation;
        private bool _detailedProjection;
        private double _sampleStep;
        private string _targetPropertySetName2D;
        private string _targetLayer2D;
        private string _targetPropertySetName3D;
        private string _targetLayer3D;

        /// <summary>
        /// Holds the values as loaded until Save runs, and the edited values after that.
        /// </summary>
        public ProjectionSettings Settings => _settings;

        public ObservableCollection<string> AvailablePropertySets { get; set; }
        public ObservableCollection<string> AvailableLayers { get; set; }

        public double DeltaElevation { get => _deltaElevation; set => SetProperty(ref _deltaElevation, value); }
        public bool DetailedProjection { get => _detailedProjection; set => SetProperty(ref _detailedProjection, value); }
        public double SampleStep { get => _sampleStep; set => SetProperty(ref _sampleStep, value); }
        public string TargetPropertySetName2D { get => _targetPropertySetName2D; set => SetProperty(ref _targetPropertySetName2D, value); }
        public string TargetLayer2D { get => _targetLayer2D; set => SetProperty(ref _targetLayer2D, value); }
        public string TargetPropertySetName3D { get => _targetPropertySetName3D; set => SetProperty(ref _targetPropertySetName3D, value); }
        public string TargetLayer3D { get => _targetLayer3D; set => SetProperty(ref _targetLayer3D, value); }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// window is the dialog that hosts this view model; both commands close it.
        /// </summary>
        public ProjectionSettingsViewModel(System.Windows.Window window)
        {
            // Carrega preferências previamente salvas.
            _settings = SettingsManager.Load();

            DeltaElevation = _settings.DeltaElevation;
            DetailedProjection = _settings.DetailedProjection;
            SampleStep = _settings.SampleStep;
            TargetPropertySetName2D = _settings.TargetPropertySetName2D;
            TargetLayer2D = _settings.TargetLayer2D;
            TargetPropertySetName3D = _settings.TargetPropertySetName3D;
            TargetLayer3D = _settings.TargetLayer3D;

            AvailablePropertySets = new ObservableCollection<string>(Civil3DService.GetAllPropertySetDefinitions());
            // Saved names the drawing lacks are appended so the selection is not lost. Blank names
            // and names already listed are skipped, so when 2D and 3D share one missing name it is
            // added once.
            if (!string.IsNullOrWhiteSpace(TargetPropertySetName2D) && !AvailablePropertySets.Contains(TargetPropertySetName2D))
                AvailablePropertySets.Add(TargetPropertySetName2D);
            if (!string.IsNullOrWhiteSpace(TargetPropertySetName3D) && !AvailablePropertySets.Contains(TargetPropertySetName3D))
                AvailablePropertySets.Add(TargetPropertySetName3D);

            AvailableLayers = new ObservableCollection<string>(Civil3DService.GetAllLayers());
            if (!string.IsNullOrWhiteSpace(TargetLayer2D) && !AvailableLayers.Contains(TargetLayer2D))
                AvailableLayers.Add(TargetLayer2D);
            if (!string.IsNullOrWhiteSpace(TargetLayer3D) && !AvailableLayers.Contains(TargetLayer3D))
                AvailableLayers.Add(TargetLayer3D);

            // Copies all seven edited values back before saving, so the persisted object matches
            // what the dialog showed. DialogResult then tells the ShowDialog caller that Save
            // closed the window.
            SaveCommand = new RelayCommand(obj =>
            {
                _settings.DeltaElevation = DeltaElevation;
                _settings.DetailedProjection = DetailedProjection;
                _settings.SampleStep = SampleStep;
                _settings.TargetPropertySetName2D = TargetPropertySetName2D;
                _settings.TargetLayer2D = TargetLayer2D;
                _settings.TargetPropertySetName3D = TargetPropertySetName3D;
                _settings.TargetLayer3D = TargetLayer3D;
                SettingsManager.Save(_settings);

                window.DialogResult = true;
                window.Close();
            });

            // Leaves _settings and the stored preferences unchanged.
            CancelCommand = new RelayCommand(obj =>
            {
                window.DialogResult = false;
                window.Close();
            });
        }
    }
}

/*
 * Supports the dialog for inserting a road-marking symbol. It lists the available strategies, the
 * speed options for the yield symbol, the arrow models and the surfaces for projection. Choosing a
 * strategy decides which option groups are shown, based on text in its display name, and rebuilds
 * the list of arrow models. The constructor selects the first strategy and the first surface.
 * Insert sets Confirmed and closes the dialog with a positive result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using RoadMarking.Core.Interfaces;
using RoadMarking.UI.MVVM;

namespace RoadMarking.UI.ViewModels
{
    public class SymbolViewModel : ObservableObject
    {
        public List<IMarkingStrategy> Symbols { get; }

        private IMarkingStrategy _selectedStrategy;
        public IMarkingStrategy SelectedStrategy
        {
            get => _selectedStrategy;
            // After the change is announced, the option visibilities and arrow models are
            // recalculated.
            set 
            { 
                _selectedStrategy = value; 
                OnPropertyChanged(); 
                UpdateVisibilities();
            }
        }

        public List<string> SipSpeedLimits { get; } = new List<string>
        {
            "V <= 60 km/h",
            "V > 60 km/h"
        };

        /// <summary>
        /// The default matches the first entry of SipSpeedLimits.
        /// </summary>
        private string _sipSpeedLimit = "V <= 60 km/h";
        public string SipSpeedLimit
        {
            get => _sipSpeedLimit;
            set { _sipSpeedLimit = value; OnPropertyChanged(); }
        }

        public ObservableCollection<string> ArrowModels { get; } = new ObservableCollection<string>();

        /// <summary>
        /// The default matches the first arrow model that UpdateVisibilities always adds.
        /// </summary>
        private string _arrowModel = "Modelo 1 (5,00m)";
        public string ArrowModel
        {
            get => _arrowModel;
            set { _arrowModel = value; OnPropertyChanged(); }
        }

        private bool _isSipOptionsVisible;
        public bool IsSipOptionsVisible
        {
            get => _isSipOptionsVisible;
            set { _isSipOptionsVisible = value; OnPropertyChanged(); }
        }

        private bool _isArrowOptionsVisible;
        public bool IsArrowOptionsVisible
        {
            get => _isArrowOptionsVisible;
            set { _isArrowOptionsVisible = value; OnPropertyChanged(); }
        }

        private void UpdateVisibilities()
        {
            // Clearing the selection leaves the current flags and arrow models as they were.
            if (_selectedStrategy == null) return;
            var name = _selectedStrategy.DisplayName ?? "";
            
            // The flags come from case-sensitive substring tests on the display name, so any name
            // that contains these words counts as a match.
            IsSipOptionsVisible = name.Contains("Dê a Preferência") || name.Contains("R-2");
            IsArrowOptionsVisible = name.Contains("Seta") || name.Contains("Siga em Frente") || name.Contains("Retorne");

            // Update ArrowModels list based on selection
            ArrowModels.Clear();
            ArrowModels.Add("Modelo 1 (5,00m)");
            ArrowModels.Add("Modelo 2 (7,50m)");
            // Only these two exact names add models 3 and 4. For example, "Retorne" shows the
            // arrow options with only models 1 and 2.
            if (name == "Siga em Frente" || name == "Seta Direcional")
            {
                ArrowModels.Add("Modelo 3 (1,25m)");
                ArrowModels.Add("Modelo 4 (2,00m)");
            }

            // If the previous choice is no longer offered, such as model 3 after switching to
            // "Retorne", the selection falls back to the first model.
            if (!ArrowModels.Contains(ArrowModel))
            {
                ArrowModel = ArrowModels.FirstOrDefault() ?? "Modelo 1 (5,00m)";
            }
        }

        public bool Confirmed { get; private set; }
        public ICommand InsertCommand { get; }

        public ObservableCollection<Core.Models.SurfaceItem> AvailableSurfaces { get; }

        private Core.Models.SurfaceItem _selectedSurface;
        public Core.Models.SurfaceItem SelectedSurface
        {
            get => _selectedSurface;
            set { _selectedSurface = value; OnPropertyChanged(); }
        }

        private bool _projectToSurface;
        public bool ProjectToSurface
        {
            get => _projectToSurface;
            set { _projectToSurface = value; OnPropertyChanged(); }
        }

        public SymbolViewModel(List<IMarkingStrategy> strategies)
        {
            Symbols = strategies;
            // ArrowModels is created in its field initializer before this line runs, so the
            // selection can fill it.
            if (Symbols.Any())
                SelectedStrategy = Symbols.First();

            // Initialize surfaces
            var surfaces = Infrastructure.Civil3D.Civil3DService.GetAllSurfaces();
            // The surfaces are read once, when the dialog is created, and are not refreshed
            // afterward.
            AvailableSurfaces = new ObservableCollection<Core.Models.SurfaceItem>(surfaces);
            if (AvailableSurfaces.Any())
                SelectedSurface = AvailableSurfaces.First();

            // Insert stays disabled until a strategy is selected.
            InsertCommand = new RelayCommand(ExecuteInsert, CanExecuteInsert);
        }

        private bool CanExecuteInsert(object parameter) => SelectedStrategy != null;

        /// <summary>
        /// Setting DialogResult requires a window that was opened with ShowDialog. Without a window
        /// parameter, the first open SymbolView is closed, and Confirmed is set even if none is
        /// found.
        /// </summary>
        private void ExecuteInsert(object parameter)
        {
            Confirmed = true;
            
            if (parameter is System.Windows.Window win)
            {
                win.DialogResult = true;
                win.Close();
            }
            else
            {
                foreach (System.Windows.Window w in System.Windows.Application.Current.Windows)
                {
                    if (w is Views.SymbolView)
                    {
                        w.DialogResult = true;
                        w.Close();
                        break;
                    }
                }
            }
        }
    }
}

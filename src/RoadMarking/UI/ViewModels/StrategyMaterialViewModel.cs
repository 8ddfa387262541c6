/*
 * Holds one strategy's row in the material manager: its names, category, the material list it may
 * choose from, and the chosen material. AvailableMaterials is set by the creator, which passes the
 * shared list. SelectedMaterial raises PropertyChanged only when its value really changes, so
 * assigning the same material again notifies nothing. CategoryGroupViewModel sends no
 * notifications, so only changes inside its Strategies collection reach the view, not replacing
 * the properties.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RoadMarking.UI.ViewModels
{
    public class StrategyMaterialViewModel : INotifyPropertyChanged
    {
        public string StrategyName { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        public ObservableCollection<string> AvailableMaterials { get; set; }

        private string _selectedMaterial;
        public string SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                if (_selectedMaterial != value)
                {
                    _selectedMaterial = value;
                    OnPropertyChanged(nameof(SelectedMaterial));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    // Classe auxiliar para visualizar por grupo na interface (Longitudinal, Transversal, etc)
    public class CategoryGroupViewModel
    {
        public string CategoryName { get; set; }
        public ObservableCollection<StrategyMaterialViewModel> Strategies { get; set; }
    }
}

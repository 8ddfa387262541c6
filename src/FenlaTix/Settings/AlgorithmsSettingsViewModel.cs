/*
 * Edits the tuning values of two algorithms, Nearest and StairsAware, by copying them from
 * Algorithms.Default into bindable properties, checking them through IDataErrorInfo, and writing
 * them back on save. Each checked setter raises a change for its own name and for CanSave.
 * OnPropertyChanged turns the CanSave change into a CanExecuteChanged on SaveCommand, so the Save
 * button follows the indexer's range rules as the user types. Reset asks Algorithms.Default for
 * its defaults and then reloads the fields. The view learns of a finished save or reset through
 * two Action events.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace FenlaTix.Settings
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public sealed class AlgorithmsSettingsViewModel : System.ComponentModel.INotifyPropertyChanged, System.ComponentModel.IDataErrorInfo
    {
        // Bindings — Nearest
        private int _nearestKNearest;
        private double _nearestForwardMinFactor;
        private double _nearestPairMaxFactor;

        // Bindings — StairsAware
        private int _stairsKNearest;
        private double _stairsForwardMinFactor;
        private double _stairsPairMaxFactor;
        private bool _stairsCreateStairs;
        private double _stairsTolZ;
        private int _stairsLookAhead;
        private double _stairsWXY;

        /// <summary>
        /// Setters store the value without comparing it to the old one, so every assignment, even
        /// an unchanged one, raises both the property and CanSave; the CanSave raise is what
        /// enables or disables Save after each edit.
        /// </summary>
        public int NearestKNearest { get => _nearestKNearest; set { _nearestKNearest = value; OnPropertyChanged(nameof(NearestKNearest)); OnPropertyChanged(nameof(CanSave)); } }
        public double NearestForwardMinFactor { get => _nearestForwardMinFactor; set { _nearestForwardMinFactor = value; OnPropertyChanged(nameof(NearestForwardMinFactor)); OnPropertyChanged(nameof(CanSave)); } }
        public double NearestPairMaxFactor { get => _nearestPairMaxFactor; set { _nearestPairMaxFactor = value; OnPropertyChanged(nameof(NearestPairMaxFactor)); OnPropertyChanged(nameof(CanSave)); } }

        public int StairsKNearest { get => _stairsKNearest; set { _stairsKNearest = value; OnPropertyChanged(nameof(StairsKNearest)); OnPropertyChanged(nameof(CanSave)); } }
        public double StairsForwardMinFactor { get => _stairsForwardMinFactor; set { _stairsForwardMinFactor = value; OnPropertyChanged(nameof(StairsForwardMinFactor)); OnPropertyChanged(nameof(CanSave)); } }
        public double StairsPairMaxFactor { get => _stairsPairMaxFactor; set { _stairsPairMaxFactor = value; OnPropertyChanged(nameof(StairsPairMaxFactor)); OnPropertyChanged(nameof(CanSave)); } }
        /// <summary>
        /// This is the only property with no range rule: it is absent from the indexer and from
        /// Error's field list, so its setter does not raise CanSave.
        /// </summary>
        public bool StairsCreateStairs { get => _stairsCreateStairs; set { _stairsCreateStairs = value; OnPropertyChanged(nameof(StairsCreateStairs)); } }
        public double StairsTolZ { get => _stairsTolZ; set { _stairsTolZ = value; OnPropertyChanged(nameof(StairsTolZ)); OnPropertyChanged(nameof(CanSave)); } }
        public int StairsLookAhead { get => _stairsLookAhead; set { _stairsLookAhead = value; OnPropertyChanged(nameof(StairsLookAhead)); OnPropertyChanged(nameof(CanSave)); } }
        public double StairsWXY { get => _stairsWXY; set { _stairsWXY = value; OnPropertyChanged(nameof(StairsWXY)); OnPropertyChanged(nameof(CanSave)); } }

        // Comandos
        public ICommand SaveCommand { get; }
        /// <summary>
        /// Built without a predicate, so it can always execute, even while fields are invalid.
        /// </summary>
        public ICommand ResetCommand { get; }

        // Auxiliares (para a CodeBehind)
        public bool CanSave => string.IsNullOrEmpty(Error); // IDataErrorInfo já existe via Error/this[string]

        // Eventos
        public event Action RequestCloseAfterSave;
        public event Action RequestShowDefaultsRestored;

        public AlgorithmsSettingsViewModel()
        {
            // The commands are created before Reload because Reload ends in
            // RaiseCanExecuteChanged, which casts SaveCommand; called earlier, it would see null
            // and skip the refresh. The predicate reads CanSave on every query, so it reflects the
            // current field values.
            SaveCommand = new RelayCommand(Save, () => CanSave);
            ResetCommand = new RelayCommand(ResetToDefaults);
            // Until this runs every field is zero, which breaks several rules (for example
            // KNearest 0 < 2), so Error would report invalid fields.
            Reload();
        }

        private void Reload()
        {
            var a = Algorithms.Default;
            // Nearest
            NearestKNearest = a.Nearest_KNearest;
            NearestForwardMinFactor = a.Nearest_ForwardMinFactor;
            NearestPairMaxFactor = a.Nearest_PairMaxFactor;
            // StairsAware
            StairsKNearest = a.Stairs_KNearest;
            StairsForwardMinFactor = a.Stairs_ForwardMinFactor;
            StairsPairMaxFactor = a.Stairs_PairMaxFactor;
            StairsCreateStairs = a.Stairs_CreateStairs;
            StairsTolZ = a.Stairs_TolZ;
            StairsLookAhead = a.Stairs_LookAhead;
            StairsWXY = a.Stairs_WXY;
            // Refreshes Save once, after all ten fields hold loaded values.
            RaiseCanExecuteChanged();
        }

        private void Save()
        {
            // RelayCommand.Execute does not consult CanExecute, so this guard keeps invalid values
            // from being written when Save is invoked directly.
            if (!CanSave) return;
            var a = Algorithms.Default;
            a.Nearest_KNearest = NearestKNearest;
            a.Nearest_ForwardMinFactor = NearestForwardMinFactor;
            a.Nearest_PairMaxFactor = NearestPairMaxFactor;
            a.Stairs_KNearest = StairsKNearest;
            a.Stairs_ForwardMinFactor = StairsForwardMinFactor;
            a.Stairs_PairMaxFactor = StairsPairMaxFactor;
            a.Stairs_CreateStairs = StairsCreateStairs;
            a.Stairs_TolZ = StairsTolZ;
            a.Stairs_LookAhead = StairsLookAhead;
            a.Stairs_WXY = StairsWXY;
            // The close request below is raised only after a.Save() returns; if it throws, the
            // view is not asked to close.
            a.Save();

            RequestCloseAfterSave?.Invoke(); // fecha
        }

        private void ResetToDefaults()
        {
            Algorithms.Default.Reset();     // restaura os defaults do motor
            Reload();                       // carrega nos campos
            // Raised after Reload, so handlers already see the restored values in the fields.
            RequestShowDefaultsRestored?.Invoke();
        }

        // --- IDataErrorInfo ---
        public string Error
        {
            get
            {
                // These strings must match the indexer's case labels exactly; a rule added to the
                // indexer but not listed here is never checked by Error or CanSave.
                string[] fields = new[]
                {
                "NearestKNearest","NearestForwardMinFactor","NearestPairMaxFactor",
                "StairsKNearest","StairsForwardMinFactor","StairsPairMaxFactor","StairsTolZ","StairsLookAhead","StairsWXY"
            };
                foreach (var f in fields)
                    if (!string.IsNullOrEmpty(this[f])) return "Há campos inválidos.";
                // An empty string means valid, which makes CanSave true.
                return "";
            }
        }
        public string this[string columnName]
        {
            get
            {
                // Unknown names, including StairsCreateStairs, fall to default and report no
                // error.
                switch (columnName)
                {
                    case nameof(NearestKNearest): return NearestKNearest < 2 || NearestKNearest > 200 ? "KNearest: 2..200" : "";
                    // The comparisons are negated so that NaN fails: NaN >= 0.0 is false, !false
                    // is true, and the message is returned. For example, 1.0 passes and 1.01
                    // fails.
                    case nameof(NearestForwardMinFactor): return !(NearestForwardMinFactor >= 0.0) || !(NearestForwardMinFactor <= 1.0) ? "ForwardMinFactor: 0..1" : "";
                    // The lower bound is exclusive: 0 fails, 0.001 passes, 50.0 passes and 50.1
                    // fails.
                    case nameof(NearestPairMaxFactor): return !(NearestPairMaxFactor > 0) || !(NearestPairMaxFactor <= 50.0) ? "PairMaxFactor: (0..50]" : "";

                    case nameof(StairsKNearest): return StairsKNearest < 2 || StairsKNearest > 200 ? "KNearest: 2..200" : "";
                    case nameof(StairsForwardMinFactor): return !(StairsForwardMinFactor >= 0.0) || !(StairsForwardMinFactor <= 1.0) ? "ForwardMinFactor: 0..1" : "";
                    case nameof(StairsPairMaxFactor): return !(StairsPairMaxFactor > 0) || !(StairsPairMaxFactor <= 50.0) ? "PairMaxFactor: (0..50]" : "";
                    // Accepts (0, 10000]; 10000.5 is rejected with the same message as 0.
                    case nameof(StairsTolZ): return !(StairsTolZ > 0) || !(StairsTolZ <= 10000.0) ? "TolZ deve ser > 0" : "";
                    // The lower bound here is 1, not 2 as for KNearest.
                    case nameof(StairsLookAhead): return StairsLookAhead < 1 || StairsLookAhead > 200 ? "LookAhead: 1..200" : "";
                    case nameof(StairsWXY): return !(StairsWXY >= 0.0) || !(StairsWXY <= 10.0) ? "WXY: 0..10" : "";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// The cast yields null when SaveCommand is unset or is not a RelayCommand, and the call is
        /// then skipped.
        /// </summary>
        private void RaiseCanExecuteChanged() => (SaveCommand as RelayCommand)?.RaiseCanExecuteChanged();

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            // Turns CanSave changes into CanExecuteChanged so that WPF asks SaveCommand's
            // predicate again.
            if (name == nameof(CanSave)) RaiseCanExecuteChanged();
        }
    }
}

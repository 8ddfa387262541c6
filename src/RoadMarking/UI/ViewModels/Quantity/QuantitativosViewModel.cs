/*
 * Holds the options for the quantity table dialog: the title, the style, which marking categories
 * to include, and the field settings loaded when the dialog is created. The commands only raise
 * the events or the action; the host or view handles them. Generating the table runs
 * GenerateTableAction with this object and then asks the view to close. Settings are written back
 * only when SaveSettings is called.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using RoadMarking.UI.MVVM;
using RoadMarking.Core.Models.Quantity;
using RoadMarking.Core.Quantities;

namespace RoadMarking.UI.ViewModels.Quantity
{
    public class QuantitativosViewModel : ObservableObject
    {
        private string _tableTitle = "Tabela de Quantitativos";
        public string TableTitle
        {
            get => _tableTitle;
            set { _tableTitle = value; OnPropertyChanged(); }
        }

        private string _selectedStyle;
        public string SelectedStyle
        {
            get => _selectedStyle;
            set { _selectedStyle = value; OnPropertyChanged(); }
        }

        public ObservableCollection<string> AvailableStyles { get; private set; }

        /// <summary>
        /// All four categories start included, so a table includes everything unless the user
        /// clears a box.
        /// </summary>
        private bool _includeLongitudinais = true;
        public bool IncludeLongitudinais
        {
            get => _includeLongitudinais;
            set { _includeLongitudinais = value; OnPropertyChanged(); }
        }

        private bool _includeTransversais = true;
        public bool IncludeTransversais
        {
            get => _includeTransversais;
            set { _includeTransversais = value; OnPropertyChanged(); }
        }

        private bool _includeSimbolos = true;
        public bool IncludeSimbolos
        {
            get => _includeSimbolos;
            set { _includeSimbolos = value; OnPropertyChanged(); }
        }

        private bool _includeZebrados = true;
        public bool IncludeZebrados
        {
            get => _includeZebrados;
            set { _includeZebrados = value; OnPropertyChanged(); }
        }

        public QuantityFieldSettings Settings { get; private set; }

        public ICommand OpenSettingsCommand { get; private set; }
        public ICommand GenerateTableCommand { get; private set; }

        /// <summary>
        /// These events have no handlers until the view subscribes; if nothing subscribes, the
        /// commands do nothing.
        /// </summary>
        public event Action RequestClose;
        public event Action RequestSettingsWindow;
        /// <summary>
        /// The host sets this action to build the table from the options chosen here.
        /// </summary>
        public Action<QuantitativosViewModel> GenerateTableAction { get; set; }

        public QuantitativosViewModel()
        {
            AvailableStyles = new ObservableCollection<string> 
            { 
                "Padrão DNIT", 
                "Simplificado" 
            };
            // Settings are loaded once here. Later edits change this object in memory and reach
            // storage only through SaveSettings.
            Settings = QuantitySettingsManager.Load();
            // The dialog starts on the first style in the list.
            SelectedStyle = AvailableStyles[0];

            // No can-execute predicate is passed to either command.
            OpenSettingsCommand = new RelayCommand(_ => RequestSettingsWindow?.Invoke(), null);
            GenerateTableCommand = new RelayCommand(_ => 
            {
                // The action runs before the close request, so the host reads the options while
                // the dialog is still open.
                GenerateTableAction?.Invoke(this);
                RequestClose?.Invoke();
            }, null);
        }

        public void SaveSettings()
        {
            QuantitySettingsManager.Save(Settings);
        }
    }
}

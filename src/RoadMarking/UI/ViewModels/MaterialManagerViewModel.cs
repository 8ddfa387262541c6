/*
 * Loads the saved material settings and the marking strategies from the factory, and shows them as
 * one shared material list plus four display groups in which each strategy picks one material. The
 * constructor builds the collections and commands, then calls LoadData, which needs the
 * collections to exist already. Adding or removing a material changes both Materials and
 * _settings.Materials and saves at once. SaveMappingsCommand writes every strategy's current
 * selection into _settings, saves, and raises RequestClose. Every row points at the same Materials
 * collection, so a change to it shows in all combo boxes.
 */
using RoadMarking.Core.Interfaces;
using RoadMarking.Core.Models;
using RoadMarking.Infrastructure.Factories;
using RoadMarking.UI.MVVM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace RoadMarking.UI.ViewModels
{
    public class MaterialManagerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Loaded in LoadData and then changed in place; it is written back only through
        /// MarkingMaterialManager.Save.
        /// </summary>
        private MarkingMaterialSettings _settings;
        private string _newMaterialName;

        /// <summary>
        /// Kept in step with _settings.Materials: every add or remove in this class is applied to
        /// both.
        /// </summary>
        public ObservableCollection<string> Materials { get; set; }
        public ObservableCollection<CategoryGroupViewModel> CategoryGroups { get; set; }

        public string NewMaterialName
        {
            get => _newMaterialName;
            set
            {
                _newMaterialName = value;
                OnPropertyChanged(nameof(NewMaterialName));
            }
        }

        public ICommand SaveNewMaterialCommand { get; }
        public ICommand RemoveMaterialCommand { get; }
        public ICommand SaveMappingsCommand { get; }

        // Evento para a View solicitar o fechamento da PaletteSet.
        // Isso desacopla o ViewModel da implementação do Window/Palette.
        public event Action RequestClose;

        public MaterialManagerViewModel()
        {
            Materials = new ObservableCollection<string>();
            CategoryGroups = new ObservableCollection<CategoryGroupViewModel>();

            SaveNewMaterialCommand = new RelayCommand(ExecuteSaveNewMaterial);
            // CanExecute only checks that the parameter is a non-blank string; whether the
            // material exists is checked when the command runs.
            RemoveMaterialCommand = new RelayCommand(ExecuteRemoveMaterial, CanExecuteRemoveMaterial);
            SaveMappingsCommand = new RelayCommand(ExecuteSaveMappings);

            LoadData();
        }

        private void LoadData()
        {
            // Carrega as configurações salvas do usuário
            _settings = MarkingMaterialManager.Load();

            // Carrega materiais dispostos para ComboBox
            Materials.Clear();
            foreach (var mat in _settings.Materials)
            {
                Materials.Add(mat);
            }

            // Enumera as estratégias instanciadas reais da Factory
            var allStrategies = MarkingFactory.GetAllMarkings().ToList();

            // Se a lista vier vazia, força o carregamento das estratégias
            if (allStrategies.Count == 0)
            {
                // If the factory still returns nothing after LoadStrategies, all four groups are
                // created empty.
                MarkingFactory.LoadStrategies();
                allStrategies = MarkingFactory.GetAllMarkings().ToList();
            }

            // Popula os grupos dinamicamente
            CategoryGroups.Clear();

            // Longitudinais
            var longStrategies = allStrategies.Where(s => s.Category == "Longitudinais" || s.Category == "Personalizadas");
            // Each group accepts fixed category strings, so a strategy whose Category matches none
            // of them appears in no group and is never touched by ExecuteSaveMappings.
            var longGroup = CreateGroup("Longitudinal", longStrategies);
            CategoryGroups.Add(longGroup);

            // Transversais
            var transStrategies = allStrategies.Where(s => s.Category == "Transversais");
            var transGroup = CreateGroup("Transversal", transStrategies);
            CategoryGroups.Add(transGroup);

            // Símbolos e Legendas
            var symbolStrategies = allStrategies.Where(s => s.Category == "Símbolos e Textos" || s.Category == "Símbolos e Legendas");
            var symbolGroup = CreateGroup("Símbolos", symbolStrategies);
            CategoryGroups.Add(symbolGroup);

            // Zebrados
            var zebraStrategies = allStrategies.Where(s => s.Category == "Áreas Especiais" || s.Category == "Zebrados");
            var zebraGroup = CreateGroup("Zebrados", zebraStrategies);
            CategoryGroups.Add(zebraGroup);
        }

        private CategoryGroupViewModel CreateGroup(string groupName, IEnumerable<IMarkingStrategy> strategies)
        {
            var group = new CategoryGroupViewModel
            {
                CategoryName = groupName,
                Strategies = new ObservableCollection<StrategyMaterialViewModel>()
            };

            // Strategies are sorted by DisplayName, which also serves as the mapping key, so two
            // strategies sharing a DisplayName share one mapping entry.
            foreach (var strat in strategies.OrderBy(s => s.DisplayName))
            {
                string sName = strat.DisplayName; // usamos DisplayName como chave no Dictionary
                // When the strategy has no DefaultMaterial, the fixed name is passed to
                // GetMaterialForStrategy instead.
                string selectedMat = _settings.GetMaterialForStrategy(sName, strat.DefaultMaterial ?? "Tinta Acrílica");

                // Prevenção caso o material configurado na estratégia ou dict não esteja na lista global (ex: foi nula)
                if (!Materials.Contains(selectedMat))
                {
                    // An unknown material is appended so its combo box can show it; this changes
                    // _settings only in memory until a later save.
                    Materials.Add(selectedMat);
                    _settings.Materials.Add(selectedMat);
                }

                group.Strategies.Add(new StrategyMaterialViewModel
                {
                    StrategyName = sName,
                    DisplayName = sName,
                    Category = strat.Category,
                    AvailableMaterials = Materials, // Aponta para a mesma coleção global
                    SelectedMaterial = selectedMat
                });
            }

            return group;
        }

        private void ExecuteSaveNewMaterial(object obj)
        {
            if (string.IsNullOrWhiteSpace(NewMaterialName)) return;

            // Input " Resin " is stored as "Resin"; a blank or whitespace-only name returns early
            // without clearing the field.
            var f = NewMaterialName.Trim();
            // The check is case-sensitive, so "resin" and "Resin" both go in; an exact duplicate
            // is neither added nor saved.
            if (!Materials.Contains(f))
            {
                Materials.Add(f);
                _settings.Materials.Add(f);
                MarkingMaterialManager.Save(_settings);
            }
            NewMaterialName = string.Empty;
        }

        private bool CanExecuteRemoveMaterial(object parameter)
        {
            return parameter is string strToRemove && !string.IsNullOrWhiteSpace(strToRemove);
        }

        private void ExecuteRemoveMaterial(object parameter)
        {
            if (parameter is string strToRemove && Materials.Contains(strToRemove))
            {
                // Only removes the material when it is in the list; a name that is not present
                // does nothing and saves nothing.
                Materials.Remove(strToRemove);
                _settings.Materials.Remove(strToRemove);

                // Limpar selecionados invalidos nos grupos
                foreach (var category in CategoryGroups)
                {
                    foreach (var strat in category.Strategies)
                    {
                        if (strat.SelectedMaterial == strToRemove)
                        {
                            // Se o material excluído estava sendo usado, joga pro primeiro da lista
                            strat.SelectedMaterial = Materials.FirstOrDefault();
                        }
                    }
                }
                MarkingMaterialManager.Save(_settings);
            }
        }

        private void ExecuteSaveMappings(object obj)
        {
            foreach (var category in CategoryGroups)
            {
                foreach (var strat in category.Strategies)
                {
                    // Also writes null selections left behind when the last material was removed.
                    _settings.SetMaterialForStrategy(strat.StrategyName, strat.SelectedMaterial);
                }
            }

            MarkingMaterialManager.Save(_settings);

            // Avisar a camada superior (UIProvider/View) que deseja fechar
            RequestClose?.Invoke();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

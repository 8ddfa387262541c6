/*
 * Drives the section viewer as a cascade of three picks. Alignments load in the constructor,
 * choosing an alignment reloads its sample line groups, choosing a group reloads and sorts its
 * section views, and choosing a section view asks SectionCivilService to zoom to it. Each load
 * selects its first item, so constructing the view model runs the whole chain down to a zoom on
 * the first section view. Next and Previous step through SectionViews by the position of the
 * selected item in that list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using RenreBex.Tools.Core.UI;
using RenreBex.Tools.Core.Utils;
using RenreBex.Tools.SectionViewer.Models;
using RenreBex.Tools.SectionViewer.Services;

namespace RenreBex.Tools.SectionViewer.UI
{
    public class SectionViewerViewModel : ViewModelBase
    {
        private readonly SectionCivilService _civilService;

        private CivilItemModel _selectedAlignment;
        private CivilItemModel _selectedSampleLineGroup;
        private CivilItemModel _selectedSectionView;

        public ObservableCollection<CivilItemModel> Alignments { get; set; } = new ObservableCollection<CivilItemModel>();
        public ObservableCollection<CivilItemModel> SampleLineGroups { get; set; } = new ObservableCollection<CivilItemModel>();
        public ObservableCollection<CivilItemModel> SectionViews { get; set; } = new ObservableCollection<CivilItemModel>();

        public RelayCommand NextCommand { get; }
        public RelayCommand PreviousCommand { get; }

        public SectionViewerViewModel()
        {
            _civilService = new SectionCivilService();

            // Both commands find the current item with IndexOf, so they depend on
            // SelectedSectionView being an element of SectionViews.
            NextCommand = new RelayCommand(_ => GoToNextSection(), _ => CanGoToNext());
            PreviousCommand = new RelayCommand(_ => GoToPreviousSection(), _ => CanGoToPrevious());

            LoadAlignments();
        }

        private void LoadAlignments()
        {
            Logger.Info("Carregando alinhamentos na ViewModel.");
            var alignments = _civilService.GetAlignments();
            foreach (var item in alignments) Alignments.Add(item);
            // Setting the property rather than the field is what starts the cascade to groups,
            // then section views, then the zoom.
            if (Alignments.Any()) SelectedAlignment = Alignments.First();
        }

        public CivilItemModel SelectedAlignment
        {
            get => _selectedAlignment;
            // The groups reload only when SetProperty reports a change.
            set { if (SetProperty(ref _selectedAlignment, value)) LoadSampleLineGroups(); }
        }

        public CivilItemModel SelectedSampleLineGroup
        {
            get => _selectedSampleLineGroup;
            set { if (SetProperty(ref _selectedSampleLineGroup, value)) LoadSectionViews(); }
        }

        public CivilItemModel SelectedSectionView
        {
            get => _selectedSectionView;
            set
            {
                // A null selection updates the property but logs nothing and triggers no zoom.
                if (SetProperty(ref _selectedSectionView, value) && _selectedSectionView != null)
                {
                    Logger.Info($"Navegando para a seção: {_selectedSectionView.Name}");
                    _civilService.ZoomToSectionView(_selectedSectionView.ObjectId);
                }
            }
        }

        private void LoadSampleLineGroups()
        {
            // Section views are cleared here too, so views from the previous alignment never stay
            // listed after its groups are gone.
            SampleLineGroups.Clear();
            SectionViews.Clear();
            if (SelectedAlignment == null) return;

            var groups = _civilService.GetSampleLineGroups(SelectedAlignment.ObjectId);
            foreach (var item in groups) SampleLineGroups.Add(item);
            if (SampleLineGroups.Any()) SelectedSampleLineGroup = SampleLineGroups.First();
        }

        private void LoadSectionViews()
        {
            SectionViews.Clear();
            if (SelectedSampleLineGroup == null) return;

            var views = _civilService.GetSectionViews(SelectedSampleLineGroup.ObjectId);

            // Ordena pelo nome da estaca
            var sortedViews = views.OrderBy(v => NaturalSortKey(v.Name));
            // Views are added in natural order, so a station named 2 comes before one named 10.
            foreach (var item in sortedViews) SectionViews.Add(item);
            if (SectionViews.Any()) SelectedSectionView = SectionViews.First();
        }

        // Pads each digit run so numbers compare by value within the text ordering.
        private static string NaturalSortKey(string name)
        {
            // A null name yields a null key, which OrderBy's default string comparer places before
            // every non-null key.
            if (name == null) return null;
            // Example: "Est 2" becomes "Est " followed by 19 zeros and 2, and "Est 10" becomes
            // "Est " followed by 18 zeros and 10, so ordinary string ordering puts 2 before 10;
            // digit runs longer than 20 are left unpadded.
            return Regex.Replace(name, @"\d+", m => m.Value.PadLeft(20, '0'));
        }

        // --- Lógica de Navegação Sequencial ---
        private bool CanGoToNext()
        {
            if (SelectedSectionView == null || !SectionViews.Any()) return false;
            // True while the selection is not the last view; for example, with 4 views and index 2
            // selected, 2 < 3 allows one more step.
            return SectionViews.IndexOf(SelectedSectionView) < SectionViews.Count - 1;
        }

        private void GoToNextSection()
        {
            int currentIndex = SectionViews.IndexOf(SelectedSectionView);
            // Assigning through the property rather than the field is what triggers the zoom to
            // the new section.
            SelectedSectionView = SectionViews[currentIndex + 1];
        }

        private bool CanGoToPrevious()
        {
            if (SelectedSectionView == null || !SectionViews.Any()) return false;
            return SectionViews.IndexOf(SelectedSectionView) > 0;
        }

        private void GoToPreviousSection()
        {
            int currentIndex = SectionViews.IndexOf(SelectedSectionView);
            SelectedSectionView = SectionViews[currentIndex - 1];
        }
    }
}

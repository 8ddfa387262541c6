/*
 * Drives the report window. The constructor stores the services and callbacks, then fills the
 * exporters and the object types; setting the first type through SelectedObjectType loads that
 * type's objects and templates. After that, each change of type and each refresh clears and
 * refills Objects and Templates, and the four commands read the current selections and pass them
 * to the editor or export callbacks. The services must be stored before the type is set, because
 * the setter's reloads already use them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using FenlaTix.ViewModel;
using Reporting.Civil3D.Services;
using Reporting.Export;
using Reporting.Models;
using Reporting.Providers;
using Reporting.Storage;

namespace Reporting.ViewModels
{
    /// <summary>
    /// Lists the drawing's objects of the chosen type, with check boxes, and the templates saved
    /// for that type; hands the checked objects and a template to the editor or to the export.
    /// </summary>
    public class ReportManagerViewModel : ViewModelBase
    {
        private readonly ICivilDocumentService _docService;
        private readonly ITemplateRepository _repo;
        private readonly IEnumerable<ICivilObjectTokenProvider> _providers;
        /// <summary>
        /// Called with the type, the checked objects and the template to edit, or null for a new
        /// one.
        /// </summary>
        private readonly Action<string, List<CivilObjectItem>, ReportTemplate> _openEditor;
        /// <summary>
        /// Called with the type, the checked objects, the template, the chosen exporter and the
        /// merge flag.
        /// </summary>
        private readonly Action<string, List<CivilObjectItem>, ReportTemplate, IReportExporter, bool> _export;

        private string _selectedObjectType;
        private ReportTemplate _selectedTemplate;
        private IReportExporter _selectedExporter;
        private bool _mergeReports;

        public ObservableCollection<string> ObjectTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<CivilObjectItem> Objects { get; } = new ObservableCollection<CivilObjectItem>();
        public ObservableCollection<ReportTemplate> Templates { get; } = new ObservableCollection<ReportTemplate>();
        public ObservableCollection<IReportExporter> Exporters { get; } = new ObservableCollection<IReportExporter>();

        /// <summary>The extractor's type name; changing it reloads the objects and the templates.</summary>
        public string SelectedObjectType
        {
            get => _selectedObjectType;
            set
            {
                // Reloading happens only when Set returns true; otherwise both lists are left as
                // they are.
                if (!Set(ref _selectedObjectType, value)) return;
                LoadObjects();
                RefreshTemplates();
            }
        }

        public ReportTemplate SelectedTemplate { get => _selectedTemplate; set => Set(ref _selectedTemplate, value); }
        public IReportExporter SelectedExporter { get => _selectedExporter; set => Set(ref _selectedExporter, value); }
        public bool MergeReports { get => _mergeReports; set => Set(ref _mergeReports, value); }

        public ICommand NewTemplateCommand { get; }
        public ICommand EditTemplateCommand { get; }
        public ICommand ExportCommand { get; }
        public ICommand RefreshCommand { get; }

        public ReportManagerViewModel(
            ICivilDocumentService docService,
            ITemplateRepository repo,
            IEnumerable<ICivilObjectTokenProvider> providers,
            IEnumerable<IReportExporter> exporters,
            Action<string, List<CivilObjectItem>, ReportTemplate> openEditor,
            Action<string, List<CivilObjectItem>, ReportTemplate, IReportExporter, bool> export)
        {
            _docService = docService;
            _repo = repo;
            _providers = providers;
            _openEditor = openEditor;
            _export = export;

            foreach (var e in exporters) Exporters.Add(e);
            // Null when no exporter was given; Export still passes it on unchanged.
            SelectedExporter = Exporters.FirstOrDefault();

            NewTemplateCommand = new RelayCommand(() => _openEditor(SelectedObjectType, CheckedObjects(), null));
            EditTemplateCommand = new RelayCommand(() =>
            {
                // Does nothing while no template is selected.
                if (SelectedTemplate != null) _openEditor(SelectedObjectType, CheckedObjects(), SelectedTemplate);
            });
            ExportCommand = new RelayCommand(() =>
            {
                var items = CheckedObjects();
                // Needs a template and at least one checked object; the exporter itself is not
                // checked here.
                if (SelectedTemplate != null && items.Any())
                    _export(SelectedObjectType, items, SelectedTemplate, SelectedExporter, MergeReports);
            });
            RefreshCommand = new RelayCommand(() => { LoadObjects(); RefreshTemplates(); });

            foreach (var t in _docService.GetSupportedTypes()) ObjectTypes.Add(t);
            // With no supported types this is null, and Objects and Templates end up empty.
            SelectedObjectType = ObjectTypes.FirstOrDefault();
        }

        /// <summary>
        /// Reloads the saved templates of the selected type (stored under the provider's type
        /// name), keeping the selected one when it is still there.
        /// </summary>
        public void RefreshTemplates()
        {
            // The old selection is matched by name, not by reference, so a reloaded template with
            // the same name is selected again.
            string selectedName = SelectedTemplate?.Name;
            Templates.Clear();
            // The first provider whose CanHandle accepts the type decides which templates belong
            // to it; a null type or no matching provider leaves Templates empty.
            var provider = SelectedObjectType == null ? null : _providers.FirstOrDefault(p => p.CanHandle(SelectedObjectType));
            if (provider != null)
                foreach (var t in _repo.List().Where(t => t.ReportType == provider.ObjectType).OrderBy(t => t.Name))
                    Templates.Add(t);
            // Falls back to the first template: with B selected before and a new list of A and C,
            // A is selected. An empty list gives null.
            SelectedTemplate = Templates.FirstOrDefault(t => t.Name == selectedName) ?? Templates.FirstOrDefault();
        }

        private void LoadObjects()
        {
            // Cleared before the null check, so the previous type's objects never remain.
            Objects.Clear();
            if (SelectedObjectType == null) return;
            foreach (var item in _docService.GetObjectsByType(SelectedObjectType)) Objects.Add(item);
        }

        /// <summary>
        /// Builds a new list on each call; it is empty when nothing is checked, which stops Export.
        /// </summary>
        private List<CivilObjectItem> CheckedObjects() => Objects.Where(o => o.IsSelected).ToList();
    }
}

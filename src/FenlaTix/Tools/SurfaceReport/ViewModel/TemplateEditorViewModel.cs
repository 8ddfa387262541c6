/*
 * Backs the template editor by exposing the surface types, the grouped insertable attributes for
 * the selected type, font choices and editing commands. The attribute groups come from the
 * provider factory and are rebuilt whenever the selected type is set. Formatting and macro
 * commands go through the Bridge, which acts only after the view has attached its RichTextBox.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FenlaTix.Helpers;
using FenlaTix.Tools.SurfaceReport.Model;
using FenlaTix.Tools.SurfaceReport.Strategies.Attributes;
using RelayCommand = RenreBex.Tools.Core.UI.RelayCommand;

namespace FenlaTix.Tools.SurfaceReport.ViewModel
{
    public sealed class TemplateEditorViewModel : DependencyObject
    {
        private readonly AttributeProviderFactory _attrFactory;

        /// <summary>
        /// Each entry must equal some provider's SurfaceType, or LoadAttributes throws when that
        /// entry is selected.
        /// </summary>
        public ObservableCollection<string> SurfaceTypes { get; } = new ObservableCollection<string>
        {
            "TinSurface",
            "TinVolumeSurface"
        };

        private string _selectedSurfaceType = "TinSurface";
        public string SelectedSurfaceType
        {
            get => _selectedSurfaceType;
            set
            {
                _selectedSurfaceType = value;
                // Every assignment, even of the same value, clears the groups and rebuilds them.
                LoadAttributes();
            }
        }

        // grupos exibidos na esquerda
        public ObservableCollection<AttributeGroupVm> AttributeGroups { get; } = new ObservableCollection<AttributeGroupVm>();

        // documento atual do editor
        public FlowDocument TemplateDocument { get; set; } = new FlowDocument();

        // estado de formatação atual (para UI simples)
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }

        /// <summary>
        /// All installed font families, sorted by their Source name.
        /// </summary>
        public ObservableCollection<FontFamily> FontFamilies { get; } =
        new ObservableCollection<FontFamily>(
            System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source));

        public ObservableCollection<double> FontSizes { get; } = new ObservableCollection<double>
        {
            8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32
        };

        public FontFamily SelectedFontFamily { get; set; } = new FontFamily("Segoe UI");
        public double SelectedFontSize { get; set; } = 12;


        public RichTextBoxBridge Bridge { get; } = new RichTextBoxBridge();

        public RelayCommand InsertMacroCommand { get; }
        public RelayCommand ToggleBoldCommand { get; }
        public RelayCommand ToggleItalicCommand { get; }
        public RelayCommand AlignLeftCommand { get; }
        public RelayCommand AlignCenterCommand { get; }
        public RelayCommand AlignRightCommand { get; }

        public TemplateEditorViewModel(AttributeProviderFactory attrFactory)
        {
            _attrFactory = attrFactory;

            // The parameter is cast to ReportAttribute, so the bound item must be one.
            InsertMacroCommand = new RelayCommand(p => InsertMacro((ReportAttribute)p), null);
            ToggleBoldCommand = new RelayCommand(_ => Bridge.ToggleBold(), null);
            ToggleItalicCommand = new RelayCommand(_ => Bridge.ToggleItalic(), null);

            AlignLeftCommand = new RelayCommand(_ => Bridge.Align(TextAlignment.Left), null);
            AlignCenterCommand = new RelayCommand(_ => Bridge.Align(TextAlignment.Center), null);
            AlignRightCommand = new RelayCommand(_ => Bridge.Align(TextAlignment.Right), null);

            // This runs after _attrFactory is set because LoadAttributes needs it, and it fills
            // the groups for the default TinSurface type.
            LoadAttributes();
        }

        private void LoadAttributes()
        {
            AttributeGroups.Clear();

            var attrs = _attrFactory.Get(SelectedSurfaceType).GetAttributes();
            // GroupBy keeps first-seen order, so TinVolumeSurface yields Identificação (1 item)
            // and then Volumes (3).
            foreach (var grp in attrs.GroupBy(a => a.Group))
            {
                AttributeGroups.Add(new AttributeGroupVm(grp.Key, new ObservableCollection<ReportAttribute>(grp)));
            }
        }

        private void InsertMacro(ReportAttribute attr)
        {
            // Inserts the literal macro text, for example [[SurfaceArea2D]], at the caret.
            Bridge.InsertText(attr.Macro);
        }
    }

    /// <summary>
    /// One named group and its attributes, as listed in the left-hand panel.
    /// </summary>
    public sealed class AttributeGroupVm
    {
        public string GroupName { get; }
        public ObservableCollection<ReportAttribute> Items { get; }

        public AttributeGroupVm(string groupName, ObservableCollection<ReportAttribute> items)
        {
            GroupName = groupName;
            Items = items;
        }
    }
}

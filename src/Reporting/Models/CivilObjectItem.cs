/*
 * Selectable list entry holding a civil object's display name, type label and drawing ObjectId;
 * IsSelected raises change notifications so bound views follow selection.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Reporting.ViewModels;

namespace Reporting.Models
{
    public class CivilObjectItem : ViewModelBase
    {
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                Set(ref _isSelected, value, nameof(IsSelected));
                OnPropertyChanged(nameof(IsSelected));
            }
        }
        public string Name { get; set; }
        public string TypeName { get; set; }
        public ObjectId ObjectId { get; set; }
    }
}

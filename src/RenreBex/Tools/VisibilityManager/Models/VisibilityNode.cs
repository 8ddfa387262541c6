using System.Collections.ObjectModel;
using Autodesk.AutoCAD.DatabaseServices;
using RenreBex.Tools.Core.UI;

namespace RenreBex.Tools.VisibilityManager.Models
{
    public class VisibilityNode : ViewModelBase
    {
        /// <summary>
        /// Backing field so SetProperty can raise change notification for IsVisible bindings.
        /// </summary>
        private bool _isVisible;
        
        public string Name { get; set; }
        public ObjectId ObjectId { get; set; }
        public bool IsCategory { get; set; }
        /// <summary>
        /// Category nodes hold their objects here; leaf nodes normally leave it empty.
        /// </summary>
        public ObservableCollection<VisibilityNode> Children { get; set; } = new ObservableCollection<VisibilityNode>();

        // IDs múltiplos para quando um nó representa um grupo de objetos (ex: múltiplos section views do mesmo corte de material)
        public System.Collections.Generic.List<ObjectId> ObjectIds { get; set; } = new System.Collections.Generic.List<ObjectId>();

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public VisibilityNode(string name, bool isCategory, ObjectId objectId = default)
        {
            Name = name;
            IsCategory = isCategory;
            ObjectId = objectId;
            // Nodes start visible; the service overwrites this with the entity's real Visible
            // state where it has one.
            _isVisible = true; // Padrão visível
        }
    }
}
